/*
 * Keeps a set of user groups in memory, loaded from and saved to a users file on the host frame
 * through asynchronous device-manager file requests. LoadUsers sends a file GET. Its callback
 * deserializes the data, copies each group's name onto its users, and swaps in the new set under
 * _userGroupsLock; if nothing usable was read, it swaps in a default Administrator and Operator
 * set and saves that back. SaveUsers serializes under the same lock, sends a file PUT, and its
 * callback reports the outcome through OnSaveUsersEvent. GetUser searches whatever set is current.
 */
using System.Xml.Serialization;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System;
using System.Linq;
using System.Collections.Generic;
using Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces;

namespace Jalvelin.VALRETEC.CCS.Client.Modules.Infrastructure
{
   public class UserProfileManager
    {
       /// <summary>
       /// Created on first access of Instance; the constructor is public, so further instances can
       /// still be made directly.
       /// </summary>
       private static UserProfileManager _instance;
        /// <summary>
        /// Replaced as a whole by the load callback; after construction it is read and assigned
        /// only inside _userGroupsLock.
        /// </summary>
        private Users _userGroups { get; set; }
       private readonly object _userGroupsLock = new object();
       public static UserProfileManager Instance
       {
           get
           {
               if (_instance == null)
               {
                   _instance = new UserProfileManager();
               }
               return _instance;
           }
       }

       public UserProfileManager()
       {
           _userGroups = new Users();
       }
      
       
       public delegate void OnLoadUsers(bool result);
       public event OnLoadUsers OnLoadUsersEvent;
       public void LoadUsers()
       {
           try
           {
               FileTransferObject obj = new FileTransferObject();
               obj.Filename = "/user/users.xml";
               // OnLoadUsersCallback receives the outcome, and this manager is passed as the
               // token.
               RequestContext rc = new RequestContext(new RequestArguments(HostFrameInfo.Instance.FrameUri, RequestType.REQUESTTYPE_FILE_GET, obj), OnLoadUsersCallback, this);
               DeviceManager.Instance.Request(rc);
           }
           catch
           {

           }
       }  
      
       private void OnLoadUsersCallback(RequestArguments ra, object obj, object token)
       {
           // The check is for the exact type, so a derived transfer object or a null result is
           // dropped without raising any event.
           if (obj == null || (obj.GetType() != typeof(FileTransferObject)))
           {
               return;
           }
           FileTransferObject ftf = obj as FileTransferObject;
           // A failed read reports false and keeps the current set.
           if(ftf.State == TransferState.Error || ftf.State == TransferState.Failed)
           {
               if(OnLoadUsersEvent != null)
               {
                   OnLoadUsersEvent.Invoke(false);
               }
               return;
           }
           Users usr =  null;
           // Each user's Group is filled from its enclosing group's Name, so profiles returned by
           // GetUser carry their group.
           if (ftf.State == TransferState.Ended )
           {
               if(ftf.FileData != null )
               {
                   usr = UsersDeserialzer.Execute(ftf.FileData, ftf.FileSize);
                   if (usr != null)
                   {
                       foreach (var group in usr.Groups)
                       {
                           foreach (var u in group.Users)
                           {
                               u.Group = group.Name;
                           }
                       }
                   }
               }
           }else if(ftf.State == TransferState.NotRead)
           { 
           }
           else
           {
               // Any state other than Ended or NotRead leaves the set unchanged and raises no
               // event.
               return;
           }
           lock (_userGroupsLock)
           { 
               _userGroups = usr;
               // usr is null after NotRead, after an Ended transfer with no data, or when
               // deserialization returns null. The defaults are then saved, and the load still
               // reports true. SaveUsers takes the same lock again, which a C# lock allows on the
               // same thread.
               if (_userGroups == null)
               {
                   _userGroups = CreateDefaultUsers();
                   SaveUsers();
               }
            }
           if (OnLoadUsersEvent != null)
           {
               OnLoadUsersEvent.Invoke(true);
           }
       }
       public delegate void OnSaveUsers(bool result);
       public event OnSaveUsers OnSaveUsersEvent;
       public void SaveUsers()
       {
           try
           {
               byte[] serializedData = null;
               // Serializing inside the lock keeps a concurrent load from swapping the set
               // mid-way. The file request itself is sent outside the lock.
               lock (_userGroupsLock)
               {
                   if (_userGroups == null)
                   {
                       return; 
                   }
                   serializedData = UsersSerialzer.Execute(_userGroups);
                   if (serializedData == null)
                   {
                       return;
                   }
               }
               FileTransferObject obj = new FileTransferObject();
               obj.Filename = "/user/users.xml";
               obj.FileData = serializedData;
               obj.FileSize = serializedData.Length;
               RequestContext rc = new RequestContext(new RequestArguments(HostFrameInfo.Instance.FrameUri, RequestType.REQUESTTYPE_FILE_PUT, obj), OnSaveUsersCallback, this);
               DeviceManager.Instance.Request(rc);
           }
           catch
           {
           }
       }
       private void OnSaveUsersCallback(RequestArguments ra, object obj, object token)
       {
           if (obj == null || (obj.GetType() != typeof(FileTransferObject)))
           {
               return;
           }
           FileTransferObject ftf = obj as FileTransferObject;
           // Unlike loading, NotRead counts as a failed save.
           if (ftf.State == TransferState.NotRead || ftf.State == TransferState.Error || ftf.State == TransferState.Failed)
           {
               if (OnSaveUsersEvent != null)
               {
                   OnSaveUsersEvent.Invoke(false);
               }
               return;
           }
           // Other states raise no event, so only Ended reports success.
           if (ftf.State != TransferState.Ended )
           {
               return;
           }
           if(OnSaveUsersEvent != null)
           {
               OnSaveUsersEvent.Invoke(true);
           }
       }

       /// <summary>
       /// Compares names case-insensitively through ToLowerInvariant and returns the first match in
       /// group order, or null if there is none. A null userName throws once any group has a user
       /// to compare.
       /// </summary>
       public UserProfile GetUser(string userName)
       {
           lock (_userGroupsLock)
           { 
               foreach (var group in _userGroups.Groups)
               {
                   UserProfile user = group.Users.Where(u => u.Name.ToLowerInvariant() == userName.ToLowerInvariant()).FirstOrDefault();
                   if (user != null)
                   {
                       return user; 
                   }
               }
           }
           return null; 
       }
       /// <summary>
       /// Builds two groups with one user each and empty passwords. Group is set here directly
       /// because these users never pass through the load callback that fills it.
       /// </summary>
       private Users CreateDefaultUsers()
       {
           //Create Administrator
           Users users = new Users();
           users.Groups = new List<XmlUserGroup>();
           XmlUserGroup adminGroup= new XmlUserGroup();
           adminGroup.Users = new List<UserProfile>();
           adminGroup.Name = UserGroup.Administrators;
           users.Groups.Add(adminGroup);
           UserProfile adminUser = new UserProfile();
           adminUser.Name = "Administrator";
           adminUser.Password = "";
           adminUser.Group = UserGroup.Administrators;
           adminGroup.Users.Add(adminUser);
           //Create Operator
           XmlUserGroup operatorGroup = new XmlUserGroup();
           operatorGroup.Users = new List<UserProfile>();
           operatorGroup.Name = UserGroup.Operators;
           users.Groups.Add(operatorGroup);
           UserProfile operUser = new UserProfile();
           operUser.Name = "Operator";
           operUser.Password = "";
           operUser.Group = UserGroup.Operators;
           operatorGroup.Users.Add(operUser);
           return users;
       }
    }
}
