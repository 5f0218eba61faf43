/*
 * Downloads a packaged application over HTTP, reads its manifest and loads the listed assembly
 * parts into a load context of its own. It then reports through OnLoadXapCompleted either a
 * XapDescription of what was loaded or an error object. Execute only starts the asynchronous
 * download; all other work happens in the completion handler, which stops at the first failure and
 * raises the event with an HttpError or a LoadAssemblyError. XapDescription is the success result
 * and lists the loaded part sources and the part name that matches the manifest's entry point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.IO;
using System.Security.AccessControl;
using System.Xml.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows.Resources;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    /// <summary>
    /// Result of a successful load, passed as the event's second argument.
    /// </summary>
    public class XapDescription : IXapDescription
    {
        public IEnumerable<string> LoadedDllNames { get; private set; }

        public string EntryDllName { get; private set; }

        public XapDescription(List<String> dlls, String entryDllName)
        {
            LoadedDllNames = dlls;
            EntryDllName = entryDllName;
        }

        /// <summary>
        /// Each loaded name is wrapped in angle brackets, followed by a new line that names the
        /// entry assembly; a null entry name shows as empty brackets.
        /// </summary>
        public override string ToString()
        {
            string result = "Loaded assemblies: ";
            foreach(string dllName in LoadedDllNames)
            {
                result += String.Format("<{0}>", dllName);
            }

            result += String.Format("\nEntry assembly: <{0}>", EntryDllName);
            return result;
        }
    }

    public class DynamicXapLoader
    {
        public event OnLoadXapComplete OnLoadXapCompleted;

        public void Execute(string resourceKey)
        {
            // Everything up to and including the first '/' is dropped; a key without '/' stays
            // whole, because IndexOf returns -1.
            string resourceName = resourceKey.Remove(0, resourceKey.IndexOf('/') + 1);
            // Failures are reported with the full resource key, as success is, so a listener can
            // match them to the request.
            Action<string, object> NotifyError = (uri, err) =>
            {
                if (OnLoadXapCompleted != null)
                {
                    OnLoadXapCompleted(uri, err);
                }
            };

            // A new WebClient for each call; the completion handler below does all the processing
            // of the downloaded stream.
            WebClient webClient = new WebClient();
            webClient.OpenReadCompleted += (s, e) =>
                {
                    /// Error happens during requesting xab file 
                    /// 
                    if (e.Error != null)
                    {
                        NotifyError(resourceKey, new Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement.HttpError(String.Format(ErrorMessage.FailToDownloadXap, e.Error.Message)));
                        return;
                    }

                    // The downloaded package and each stream read from it are closed when done with.
                    using Stream package = e.Result;
                    StreamResourceInfo xab = new StreamResourceInfo(package, "application/xap");
                    // The manifest and the assembly parts are read from the downloaded package.
                    StreamResourceInfo xapAppManifestStream = Application.GetResourceStream(xab, new Uri(BindingDictionary.Device.XapAppManifestFileName, UriKind.Relative));
                    if (xapAppManifestStream == null)
                    {
                        NotifyError(resourceKey, new Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement.HttpError(ErrorMessage.FailToGetAppManifest));
                        return;
                    }

                    /// Load XAB file and get all element in the AppManifest.xml file
                    /// 
                    using Stream manifest = xapAppManifestStream.Stream;
                    XDocument appManifest = XDocument.Load(manifest);
                    // The entry point attribute names the part to remember as the entry; when it
                    // is missing, no part is loaded.
                    string entryPoint = (string)appManifest.Root.Attribute(BindingDictionary.Device.XapEntryPointAssemblyAttribute);
                    if (entryPoint == null)
                    {
                        NotifyError(resourceKey, new Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement.HttpError(ErrorMessage.FailToGetEntryPoint));
                        return;
                    }

                    StreamResourceInfo streamResourceInfo;
                    // The non-default namespace declared on the root qualifies the part name
                    // attribute below; with several prefixed declarations, the last one wins.
                    XNamespace nsDefault = String.Empty;
                    XNamespace nsApp = String.Empty;
                    foreach (XAttribute xa in appManifest.Root.Attributes())
                    {
                        if (xa.IsNamespaceDeclaration)
                        {
                            if (xa.Name == "xmlns")
                            {
                                nsDefault = appManifest.Root.Attribute(xa.Name).Value;
                            }
                            else
                            {
                                nsApp = appManifest.Root.Attribute(xa.Name).Value;
                            }
                        }
                    }

                    // Takes every grandchild of the root element as an assembly part, whatever its
                    // element name.
                    List<XElement> assemblyParts = (from n in appManifest.Root.Elements().Elements()
                                                    let appNode = n
                                                    select appNode).ToList<XElement>();
                    List<string> loadedDlls = new List<string>();
                    String entryDllName = null;
                    // The parts of one package share a load context, so that they resolve each
                    // other; another package gets its own, and may carry the same assemblies.
                    AssemblyLoadContext packageContext = new AssemblyLoadContext(resourceKey);
                    try
                    {
                        foreach (XElement assemblyPartNode in assemblyParts)
                        {
                            // A part that lacks either attribute throws here and is reported as a
                            // load error by the catch below.
                            string dllName = assemblyPartNode.Attribute(nsApp + BindingDictionary.Device.XapAssemblyPartNameAttribute).Value;
                            string dllUri = assemblyPartNode.Attribute(BindingDictionary.Device.XapAssemblyPartSourceAttribute).Value;
                            streamResourceInfo = Application.GetResourceStream(xab, new Uri(dllUri, UriKind.Relative));
                            using Stream part = streamResourceInfo.Stream;

                            // The part's length sets the buffer size, so the part stream must
                            // report its length.
                            byte[] asm = new byte[part.Length];
                            // Read until the whole buffer is filled, however the stream hands it out.
                            part.ReadExactly(asm, 0, asm.Length);
                            // A null result ends the load with an error; parts loaded before it
                            // stay in the context.
                            if (packageContext.LoadFromStream(new MemoryStream(asm)) == null)
                            {
                                NotifyError(resourceKey, new Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement.LoadAssemblyError(String.Format(ErrorMessage.FailToLoadAssembly, dllUri)));
                                return;
                            }

                            // The list records the part's source path, not its name.
                            loadedDlls.Add(dllUri);
                            // If no part name equals the entry point, the description carries a
                            // null entry name.
                            if (dllName == entryPoint)
                            {
                                entryDllName = dllName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while reading or loading parts ends the load with its
                        // message.
                        NotifyError(resourceKey, new Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement.LoadAssemblyError(ex.Message));
                        /// Error happens during loading assembly
                        /// 
                        return;
                    }

                    /// Download Xap has been complete, notify progression percetage and main xap loaded successfully
                    /// 
                    if (OnLoadXapCompleted != null)
                    {
                        OnLoadXapCompleted(resourceKey, new XapDescription(loadedDlls, entryDllName));
                    }
                };

            /// To avoid the IE caching issue, xap file always reads his latest version. 
            /// Add datatime into uri that forces IE to update local cached file to latest version.
            /// 
            webClient.OpenReadAsync(new Uri(resourceName + "?Cmd=IgnoreCache=" + DateTime.Now, UriKind.RelativeOrAbsolute));
        }
    }
}
