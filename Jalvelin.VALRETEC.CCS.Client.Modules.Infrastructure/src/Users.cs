using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces;

namespace Jalvelin.VALRETEC.CCS.Client.Modules.Infrastructure
{
    /// <summary>
    /// The frame this application runs against.
    /// </summary>
    public class HostFrameInfo
    {
        private static readonly HostFrameInfo _instance = new HostFrameInfo();

        public static HostFrameInfo Instance { get { return _instance; } }

        /// <summary>
        /// The frame's address (e.g. 127.0.0.1).
        /// </summary>
        public string FrameUri { get; set; }
    }

    /// <summary>
    /// The user groups kept in the frame's users.xml.
    /// </summary>
    [XmlRoot("Users")]
    public class Users
    {
        [XmlElement("Group")]
        public List<XmlUserGroup> Groups { get; set; }

        public Users()
        {
            Groups = new List<XmlUserGroup>();
        }
    }

    public class XmlUserGroup
    {
        [XmlAttribute]
        public UserGroup Name { get; set; }

        [XmlElement("User")]
        public List<UserProfile> Users { get; set; }
    }

    /// <summary>
    /// A user: name and password are kept in users.xml; the group comes from the user's group
    /// there, and the rest is the state of a session.
    /// </summary>
    public class UserProfile : IUserProfile
    {
        private bool _isAuthenticated;
        private AccessMode _accessMode;
        private ApplicationMode _applicationMode;

        public event PropertyChangedEventHandler PropertyChanged;

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Password { get; set; }

        [XmlIgnore]
        public UserGroup Group { get; set; }

        [XmlIgnore]
        public bool IsAuthenticated
        {
            get { return _isAuthenticated; }
            set { _isAuthenticated = value; NotifyPropertyChanged("IsAuthenticated"); }
        }

        [XmlIgnore]
        public AccessMode AccessMode
        {
            get { return _accessMode; }
            set { _accessMode = value; NotifyPropertyChanged("AccessMode"); }
        }

        [XmlIgnore]
        public ApplicationMode ApplicationMode
        {
            get { return _applicationMode; }
            set { _applicationMode = value; NotifyPropertyChanged("ApplicationMode"); }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public static class UsersSerialzer
    {
        public static byte[] Execute(Users users)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(Users)).Serialize(stream, users);
                return stream.ToArray();
            }
        }
    }

    public static class UsersDeserialzer
    {
        /// <summary>
        /// The users of an users.xml; null when the data is empty or not readable.
        /// </summary>
        public static Users Execute(byte[] data, int size)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(data, 0, size))
                {
                    return (Users)new XmlSerializer(typeof(Users)).Deserialize(stream);
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
