/*
 * Keeps a registry of service container types and service containers in one XML file, loaded once
 * by the constructor and written back whole to the same path after each change. Every public
 * method holds a lock on the instance, finds entries by their name attribute under the
 * welrano.net.serviceContainerType or welrano.net.serviceContainer section of the root, and throws
 * on empty names, missing sections, missing entries or taken names. A container type may carry a
 * base64 assembly that is written to a file below the entry assembly's folder, and
 * CheckInsideApplicationFolder guards every such write and delete. Container entries keep their
 * init data as one child XML element.
 */
namespace Welrano.Net.ServiceFramework {
    using System;
    using System.Collections;
    using System.Xml;
    using System.Reflection;
    using System.IO;

    public class UserServiceRegistry : IServiceRegistry {
        /// <summary>
        /// Path the document came from; every Save writes back to it and the error messages quote
        /// it.
        /// </summary>
        private string _dataSource;
        /// <summary>
        /// The registry held in memory; methods change this document and then call Save, so the
        /// file reflects a change only once Save has run.
        /// </summary>
        private XmlDocument _serviceRegistryXml;
        public UserServiceRegistry(string dataSource) {
            // Load reads the whole file now and throws if it is missing or not well-formed XML;
            // later changes made to the file by other writers are not seen, and the next Save
            // replaces them with this copy.
            _serviceRegistryXml = new XmlDocument();
            _serviceRegistryXml.Load(dataSource);
            _dataSource = dataSource;
        }

        /**
         * 
         * Service Container Type Handling Methods
         * 
         **/ 
        public void CreateServiceContainerTypeInformation(
            ServiceContainerTypeInformation svcCntrTypeInfo) {
            // Locking the instance makes the validate, look up, write file, attach and save steps
            // of one call run without another call on this object in between; all public methods
            // take the same lock.
            lock(this) {
                // Do validations
                
                // Check for name
                if(svcCntrTypeInfo.Name == null || 
                    svcCntrTypeInfo.Name.Length <= 0) {
                    throw new ArgumentException("ServiceContainerType 'name' cannot be null or empty", "svcCntrTypeInfo.Name");
                }
                
                // Check for class
                if(svcCntrTypeInfo.Class == null || 
                    svcCntrTypeInfo.Class.Length <= 0) {
                    throw new ArgumentException("ServiceContainerType 'class' cannot be null or empty", "svcCntrTypeInfo.Name");
                }
                
                // The section is found by a path relative to the document element, so it must be a
                // direct child of the root element.
                XmlNode serviceContainerTypeNode, tempNode;
                 
                // Check for the existance of serviceContainerType node
                serviceContainerTypeNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType");
                // The welrano.net.serviceContainerType section must already exist; this method never
                // creates it.
                if(serviceContainerTypeNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainerType node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // Check if node with given name exists
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType/serviceContainerType[@name=\"" + 
                    svcCntrTypeInfo.Name + "\"]");
                // Names are matched inside a double-quoted XPath literal, so for Name Demo the
                // query ends in serviceContainerType[@name="Demo"]; a taken name stops the call
                // before any file or node is created.
                if(tempNode != null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainerType exists with the given name [{0}]", svcCntrTypeInfo.Name));
                }
                
                // create service container type node
                tempNode = _serviceRegistryXml.CreateElement("serviceContainerType");
                // The new entry is a serviceContainerType element with a name attribute and a type
                // child that holds class and assembly elements, the layout the Get and Modify
                // methods read back.
                tempNode.Attributes.Append(_serviceRegistryXml.CreateAttribute("name")).Value = svcCntrTypeInfo.Name;
                
                 XmlNode typeNode, classNode, assemblyNode;
                typeNode = _serviceRegistryXml.CreateElement("type");
                
                classNode = _serviceRegistryXml.CreateElement("class");
                classNode.AppendChild(_serviceRegistryXml.CreateTextNode(svcCntrTypeInfo.Class));
                
                // The assembly element is added even without a path and left empty; readers treat
                // empty text as no path, so GetServiceContainerTypeInformation then leaves
                // AssemblyPath unset.
                assemblyNode = _serviceRegistryXml.CreateElement("assembly");
                if(svcCntrTypeInfo.AssemblyPath != null && svcCntrTypeInfo.AssemblyPath.Length > 0) {
                    assemblyNode.AppendChild(_serviceRegistryXml.CreateTextNode(svcCntrTypeInfo.AssemblyPath));
                }
                
                typeNode.AppendChild(classNode);
                typeNode.AppendChild(assemblyNode);
                
                tempNode.AppendChild(typeNode);

                // Assembly carries the file content as base64 text; FromBase64String throws
                // FormatException on bad text before any file is opened, and the entry is not
                // attached.
                if(svcCntrTypeInfo.Assembly != null && svcCntrTypeInfo.Assembly.Length > 0) {
                    // The associated assembly exists
                    byte[] bytes = Convert.FromBase64String(svcCntrTypeInfo.Assembly);
                    string path = null;
                    // The separator is picked by platform; with the entry assembly in C:\app and
                    // AssemblyPath svc\A.dll the path becomes C:\app\svc\A.dll, and on other
                    // systems /opt/app plus svc/A.dll gives /opt/app/svc/A.dll.
                    if(Environment.OSVersion.Platform == PlatformID.Win32NT ||
                        Environment.OSVersion.Platform == PlatformID.Win32S ||
                        Environment.OSVersion.Platform == PlatformID.Win32Windows ||
                        Environment.OSVersion.Platform == PlatformID.WinCE) {
                        path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" +
                            svcCntrTypeInfo.AssemblyPath;
                    } 
                    else {
                        path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/" +
                            svcCntrTypeInfo.AssemblyPath;
                    }

                    // Resolves the path and throws ArgumentException if it leaves the application
                    // folder, for example with an AssemblyPath of ../x.dll; this runs before the
                    // existence test, so nothing is written.
                    CheckInsideApplicationFolder(path);

                     bool exists = File.Exists(path);
                    // With Flag false an existing file makes the call fail; with Flag true the
                    // file is overwritten.
                    if(!svcCntrTypeInfo.Flag) {
                        // Check for existance
                        if(exists) {
                            throw new ApplicationException(
                                string.Format("Given Assembly file [{0}] already exist. Cannot create service container type",
                                path));
                        }
                    }

                     // FileMode.Create makes a new file or truncates an existing one, so the
                     // written bytes replace all earlier content.
                     FileStream fs = File.Open(path, FileMode.Create);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Close();

                }

                // The node is attached only after the file write, so an entry whose assembly
                // fails stays out of the document.
                serviceContainerTypeNode.AppendChild(tempNode);

                // save the xml
                _serviceRegistryXml.Save(_dataSource);
            }
        }

        /// <summary>
        /// Renames or rewrites one container type: validates both names, checks that the new name
        /// is free unless it equals the old one, finds the old entry, writes any new assembly, and
        /// only then changes the name, class and path and saves.
        /// </summary>
        public void ModifyServiceContainerTypeInformation(string svcCntrTypeName, 
            ServiceContainerTypeInformation svcCntrTypeInfo) {
            lock(this) {
                // Do validations
                
                // Check for existing name
                if(svcCntrTypeName == null || 
                    svcCntrTypeName.Length <= 0) {
                    // The old name selects the entry and must be non-empty; the new name comes
                    // from svcCntrTypeInfo.Name.
                    throw new ArgumentException("ServiceContainerType 'name' cannot be null or empty", "svcCntrTypeName");
                }

                // Check for name
                if(svcCntrTypeInfo.Name == null || 
                    svcCntrTypeInfo.Name.Length <= 0) {
                    throw new ArgumentException("ServiceContainerType 'name' cannot be null or empty", "svcCntrTypeInfo.Name");
                }
                
                // Check for class
                if(svcCntrTypeInfo.Class == null || 
                    svcCntrTypeInfo.Class.Length <= 0) {
                    throw new ArgumentException("ServiceContainerType 'class' cannot be null or empty", "svcCntrTypeInfo.Name");
                }
                
                 XmlNode serviceContainerTypeNode, tempNode, classNode, assemblyNode;
                 
                // Check for the existance of serviceContainerType node
                serviceContainerTypeNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType");
                // Without the section neither lookup below could find anything, so the call stops
                // here with the file path in the message.
                if(serviceContainerTypeNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainerType node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // Check if node with new given name exists
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType/serviceContainerType[@name=\"" + 
                    svcCntrTypeInfo.Name + "\"]");
                // The entry itself matches when it keeps its name, which is allowed.
                if(tempNode != null && svcCntrTypeInfo.Name != svcCntrTypeName) {
                    throw new ApplicationException(
                        String.Format("ServiceContainerType exists with the given new name [{0}]", svcCntrTypeInfo.Name));
                }

                // fetch the service container type to be modified
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType/serviceContainerType[@name=\"" + 
                    svcCntrTypeName + "\"]");
                // This lookup runs after the new-name test, so when the new name is taken by
                // another entry that error is reported even if the old name is missing too.
                if(tempNode == null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainerType do not exists [{0}]", svcCntrTypeName));
                }

                // The assembly file goes to the stored path unless a new one is given.
                assemblyNode = tempNode.SelectSingleNode("type/assembly");
                // Example: AssemblyPath empty and stored text svc/A.dll give assemblyPath
                // svc/A.dll, so the new bytes go to the file already there; a non-empty
                // AssemblyPath wins over the stored text.
                string assemblyPath = svcCntrTypeInfo.AssemblyPath;
                if((assemblyPath == null || assemblyPath.Length <= 0) && assemblyNode != null) {
                    assemblyPath = assemblyNode.InnerText;
                }
                
                // No new assembly content means no file work; the entry is still updated below,
                // and any new AssemblyPath is stored without a file being written to it.
                if(svcCntrTypeInfo.Assembly != null && svcCntrTypeInfo.Assembly.Length > 0) {
                    // The associated assembly exists
                    byte[] bytes = Convert.FromBase64String(svcCntrTypeInfo.Assembly);
                    string path = null;
                    if(Environment.OSVersion.Platform == PlatformID.Win32NT ||
                        Environment.OSVersion.Platform == PlatformID.Win32S ||
                        Environment.OSVersion.Platform == PlatformID.Win32Windows ||
                        Environment.OSVersion.Platform == PlatformID.WinCE) {
                        path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" +
                            assemblyPath;
                    } 
                    else {
                        path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/" +
                            assemblyPath;
                    }

                    // Same guard as in the create path; an outside path throws before the file is
                    // opened and before the entry changes.
                    CheckInsideApplicationFolder(path);

                     bool exists = File.Exists(path);
                    // Replacing an assembly file that is already on disk needs Flag true, since
                    // with Flag false any existing file at the target path fails the call.
                    if(!svcCntrTypeInfo.Flag) {
                        // Check for existance
                        if(exists) {
                            throw new ApplicationException(
                                string.Format("Given Assembly file [{0}] already exist. Cannot modify service container type",
                                path));
                        }
                    }

                     // When the path changes, only the new file is written; the file at the old
                     // stored path stays on disk.
                     FileStream fs = File.Open(path, FileMode.Create);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Close();

                }

                // The entry changes only after the file write, so a failed one leaves it as it was.
                // change the name of the service container type
                tempNode.Attributes.GetNamedItem("name").Value = svcCntrTypeInfo.Name;                
                
                //change the type information
                classNode = tempNode.SelectSingleNode("type/class");
                // The class element is read as CreateServiceContainerTypeInformation wrote it, and
                // its text is replaced whole.
                classNode.InnerText = svcCntrTypeInfo.Class;

                // change the assembly path
                if(svcCntrTypeInfo.AssemblyPath != null && 
                    svcCntrTypeInfo.AssemblyPath.Length > 0) {
                    // An empty AssemblyPath keeps the stored path text, matching the path used for
                    // the file write above.
                    assemblyNode.InnerText = svcCntrTypeInfo.AssemblyPath;
                }

                // save the xml
                _serviceRegistryXml.Save(_dataSource);
            }
        }

        /// <summary>
        /// Removes one container type entry and, when deleteAssociatedAssembly is true, first
        /// deletes its assembly file; the file goes first, so a path that fails the folder check
        /// leaves the entry in place.
        /// </summary>
        public void DeleteServiceContainerTypeInformation(string svcCntrTypeName, 
            bool deleteAssociatedAssembly) {
            lock(this) {
                // Do validations
                
                // Check for name
                if(svcCntrTypeName == null || 
                    svcCntrTypeName.Length <= 0) {
                    throw new ArgumentException("ServiceContainerType 'name' cannot be null or empty", "svcCntrTypeName");
                }
                
                XmlNode serviceContainerTypeInfoNode;
                
                // fetch the service container type to be deleted
                serviceContainerTypeInfoNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType/serviceContainerType[@name=\"" + 
                    svcCntrTypeName + "\"]");
                // This method does not test for the section itself; a missing section shows up
                // here as a missing entry.
                if(serviceContainerTypeInfoNode == null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainerType do not exists [{0}]", svcCntrTypeName));
                }
                
                if(deleteAssociatedAssembly) {
                    // delete the assembly associated
                     XmlNode assemblyPathNode = serviceContainerTypeInfoNode.SelectSingleNode("type/assembly");
                    // An entry whose assembly element is absent or empty has no file, so only the
                    // entry is removed.
                    if(assemblyPathNode != null && assemblyPathNode.InnerText != null && 
                        assemblyPathNode.InnerText.Length > 0) {
                        // an assembly path was given
                        // Build file name
                        string fileName = null;
                        // The file name is rebuilt from the stored relative text the same way the
                        // create path built it, so the same file is found.
                        if(Environment.OSVersion.Platform == PlatformID.Win32NT ||
                            Environment.OSVersion.Platform == PlatformID.Win32S ||
                            Environment.OSVersion.Platform == PlatformID.Win32Windows ||
                            Environment.OSVersion.Platform == PlatformID.WinCE) {
                            fileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" +
                                assemblyPathNode.InnerText;
                        } 
                        else {
                            fileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/" +
                                assemblyPathNode.InnerText;
                        }

                        // Delete the file
                        CheckInsideApplicationFolder(fileName);
                        // File.Delete does not throw when the file is already gone, so an entry
                        // whose file has disappeared can still be removed.
                        File.Delete(fileName);
                    }
                }

                // delete the service container type information
                serviceContainerTypeInfoNode.ParentNode.RemoveChild(serviceContainerTypeInfoNode);
                // The removal is saved at once, so the entry is gone from the file as well.
                _serviceRegistryXml.Save(_dataSource);
            }
        }
    
        /// <summary>
        /// Reads one container type back from the document; only name, class and assembly path are
        /// filled, and the assembly content is not read from disk, so Assembly keeps the object's
        /// default.
        /// </summary>
        public ServiceContainerTypeInformation GetServiceContainerTypeInformation(string svcCntrTypeName) {
            lock(this) {
                // Do validations
                
                // Check for name
                if(svcCntrTypeName == null || 
                    svcCntrTypeName.Length <= 0) {
                    throw new ArgumentException("ServiceContainerType 'name' cannot be null or empty", "svcCntrTypeName");
                }
                
                 XmlNode serviceContainerTypeNode, tempNode;
                 
                // Check for the existance of serviceContainerType node
                serviceContainerTypeNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType");
                if(serviceContainerTypeNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainerType node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // fetch the service container type
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType/serviceContainerType[@name=\"" + 
                    svcCntrTypeName + "\"]");
                // Unknown names throw rather than returning null.
                if(tempNode == null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainerType do not exists [{0}]", svcCntrTypeName));
                }

                ServiceContainerTypeInformation svcCntrTypeInfo = new ServiceContainerTypeInformation();
                // The name attribute and the class element are expected on every entry, as the
                // create path writes them.
                svcCntrTypeInfo.Name = tempNode.Attributes.GetNamedItem("name").Value;
                
                 XmlNode classNode, assemblyNode;
                classNode = tempNode.SelectSingleNode("type/class");
                svcCntrTypeInfo.Class = classNode.InnerText;

                assemblyNode = tempNode.SelectSingleNode("type/assembly");
                // Empty assembly text, as written when no path was given, leaves AssemblyPath at
                // its default.
                if(assemblyNode != null && 
                    assemblyNode.InnerText.Length > 0) {
                    svcCntrTypeInfo.AssemblyPath = assemblyNode.InnerText;
                }
                
                return svcCntrTypeInfo;
            }
        }

        /// <summary>
        /// Lists every container type in document order using the same field rules as the single
        /// Get; a section with no entries gives an empty array, while a missing section throws.
        /// </summary>
        public ServiceContainerTypeInformation[] GetAllServiceContainerTypesInformation() {
            lock(this) {
                ArrayList arrL = new ArrayList();
                
                 XmlNode serviceContainerTypeNode;
                 XmlNodeList serviceContainerTypeNodeList;
                 
                // Check for the existance of serviceContainerType node
                serviceContainerTypeNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType");
                if(serviceContainerTypeNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainerType node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // fetch all the service container types
                serviceContainerTypeNodeList = _serviceRegistryXml.DocumentElement.SelectNodes("welrano.net.serviceContainerType/serviceContainerType");
                // Each entry yields one new object, so changing a returned object does not touch
                // the document.
                foreach(XmlNode tempNode in serviceContainerTypeNodeList) {
                    ServiceContainerTypeInformation svcCntrTypeInfo = new ServiceContainerTypeInformation();
                    svcCntrTypeInfo.Name = tempNode.Attributes.GetNamedItem("name").Value;                
                    
                     XmlNode classNode, assemblyNode;
                    classNode = tempNode.SelectSingleNode("type/class");
                    svcCntrTypeInfo.Class = classNode.InnerText;
    
                    assemblyNode = tempNode.SelectSingleNode("type/assembly");
                    if(assemblyNode != null && 
                        assemblyNode.InnerText.Length > 0) {
                        svcCntrTypeInfo.AssemblyPath = assemblyNode.InnerText;
                    }

                    arrL.Add(svcCntrTypeInfo);                    
                }

                // ToArray with the element type returns a typed array that can be cast directly.
                return (ServiceContainerTypeInformation[])arrL.ToArray(typeof(ServiceContainerTypeInformation));
            }
        }

        /// <summary>
        /// Removes every container type entry, deleting each one's assembly file first when
        /// deleteAssociatedAssemblies is true, and saves once at the end. If a folder check throws
        /// partway, the files of earlier entries are already deleted while the registry file is not
        /// saved, since Save runs only after the loop.
        /// </summary>
        public void DeleteAllServiceContainerTypesInformation(bool deleteAssociatedAssemblies) {
            lock(this) {
                 XmlNode parentNode, assemblyPathNode;
                parentNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainerType");
                if(parentNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainerType node not found in the service registry xml [{0}]", _dataSource));
                }
                
                 XmlNodeList serviceContainerTypeInfoNodeList;
                serviceContainerTypeInfoNodeList = _serviceRegistryXml.DocumentElement.SelectNodes("welrano.net.serviceContainerType/serviceContainerType");
                foreach(XmlNode serviceContainerTypeInfoNode in serviceContainerTypeInfoNodeList) {
                    // The flag is tested per entry; with false only the XML entries go and every
                    // assembly file stays on disk.
                    if(deleteAssociatedAssemblies) {
                        // delete the assembly associated
                        assemblyPathNode = serviceContainerTypeInfoNode.SelectSingleNode("type/assembly");
                        if(assemblyPathNode != null && assemblyPathNode.InnerText != null && 
                            assemblyPathNode.InnerText.Length > 0) {
                            // an assembly path was given
                            // Build file name
                             string fileName = null;
                            if(Environment.OSVersion.Platform == PlatformID.Win32NT ||
                                Environment.OSVersion.Platform == PlatformID.Win32S ||
                                Environment.OSVersion.Platform == PlatformID.Win32Windows ||
                                Environment.OSVersion.Platform == PlatformID.WinCE) {
                                fileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" +
                                    assemblyPathNode.InnerText;
                            } 
                            else {
                                fileName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/" +
                                    assemblyPathNode.InnerText;
                            }
    
                            // Delete the file
                            CheckInsideApplicationFolder(fileName);
                            // As in the single delete, a missing file does not make File.Delete
                            // throw.
                            File.Delete(fileName);
                        }
                    }

                    // delete the service container type information
                    parentNode.RemoveChild(serviceContainerTypeInfoNode);
                }
                // One save covers all removals; the empty section element stays, so later creates
                // can add to it again.
                _serviceRegistryXml.Save(_dataSource);
            }
        }

        /**
         * 
         * Service Container Handling Methods
         * 
         **/ 
        public void CreateServiceContainerInformation(ServiceContainerInformation svcCntrInfo) {
            // Adds a container entry holding name, type and active as attributes and the parsed
            // InitData root element as its only child; all three strings must be non-empty.
            lock(this) {
                // Do validations
                
                // Check for name
                if(svcCntrInfo.Name == null || 
                    svcCntrInfo.Name.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'name' cannot be null or empty", "svcCntrTypeInfo.Name");
                }
                
                // Check for type
                if(svcCntrInfo.Type == null || 
                    svcCntrInfo.Type.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'type' cannot be null or empty", "svcCntrTypeInfo.Name");
                }
                
                // Check for initData
                if(svcCntrInfo.InitData == null || 
                    svcCntrInfo.InitData.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'initData' cannot be null or empty", "svcCntrTypeInfo.Name");
                }
                
                XmlNode serviceContainerNode, tempNode;
                 
                // Check for the existance of serviceContainer node
                serviceContainerNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer");
                // Containers live in a separate section from container types, and this one must
                // also exist already.
                if(serviceContainerNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainer node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // Check if node with given name exists
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer/serviceContainer[@name=\"" + 
                    svcCntrInfo.Name + "\"]");
                // A taken name fails the call before the init data is parsed.
                if(tempNode != null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainer exists with the given name [{0}]", svcCntrInfo.Name));
                }
                
                // create service container  node
                tempNode = _serviceRegistryXml.CreateElement("serviceContainer");
                tempNode.Attributes.Append(_serviceRegistryXml.CreateAttribute("name")).Value = svcCntrInfo.Name;
                tempNode.Attributes.Append(_serviceRegistryXml.CreateAttribute("type")).Value = svcCntrInfo.Type;
                // Active is written with bool.ToString, giving True or False, which
                // Convert.ToBoolean reads back in the Get methods.
                tempNode.Attributes.Append(_serviceRegistryXml.CreateAttribute("active")).Value = svcCntrInfo.Active.ToString();
                
                XmlDocument newDoc = new XmlDocument();
                // LoadXml throws XmlException on malformed text here, before the entry is
                // attached, so the registry is unchanged.
                newDoc.LoadXml(svcCntrInfo.InitData);

                 XmlNode initDataNode;
                // Copies the root element, with its attributes, into this document.
                initDataNode = _serviceRegistryXml.ImportNode(newDoc.DocumentElement, true);
                // The imported element becomes the entry's first and only child, which the Get
                // methods read as FirstChild.
                tempNode.AppendChild(initDataNode);
                
                serviceContainerNode.AppendChild(tempNode);
                
                // save the xml
                _serviceRegistryXml.Save(_dataSource);                
            }            
        }

        /// <summary>
        /// Replaces the name, type, active flag and init data of one container; the new name must
        /// be free unless it equals the old one.
        /// </summary>
        public void ModifyServiceContainerInformation(string svcCntrName, 
            ServiceContainerInformation svcCntrInfo) {
            lock(this) {
                // Do validations
                
                // Check for name
                if(svcCntrName == null || 
                    svcCntrName.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'name' cannot be null or empty", "svcCntrName");
                }

                // Check for name
                if(svcCntrInfo.Name == null || 
                    svcCntrInfo.Name.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'name' cannot be null or empty", "svcCntrInfo.Name");
                }
                
                // Check for type
                if(svcCntrInfo.Type == null || 
                    svcCntrInfo.Type.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'type' cannot be null or empty", "svcCntrInfo.Name");
                }
                
                // Check for initData
                if(svcCntrInfo.InitData == null || 
                    svcCntrInfo.InitData.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'initData' cannot be null or empty", "svcCntrInfo.Name");
                }
                
                XmlNode serviceContainerNode, tempNode;
                 
                // Check for the existance of serviceContainer node
                serviceContainerNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer");
                if(serviceContainerNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainer node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // Check if node with new given name exists
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer/serviceContainer[@name=\"" + 
                    svcCntrInfo.Name + "\"]");
                // The entry itself matches when it keeps its name, which is allowed.
                if(tempNode != null && svcCntrInfo.Name != svcCntrName) {
                    throw new ApplicationException(
                        String.Format("ServiceContainer exists with the given new name [{0}]", svcCntrInfo.Name));
                }

                // fetch the service container to be modified
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer/serviceContainer[@name=\"" + 
                    svcCntrName + "\"]");
                // Checked after the new-name test, as in the container type modify.
                if(tempNode == null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainer do not exists [{0}]", svcCntrName));
                }
                
                // The init data is parsed first, so malformed init data leaves the entry as it was.
                XmlDocument newDoc = new XmlDocument();
                newDoc.LoadXml(svcCntrInfo.InitData);

                // change the name of the service container
                tempNode.Attributes.GetNamedItem("name").Value = svcCntrInfo.Name;                
                // Attributes are reached with GetNamedItem, so all three must exist on the entry,
                // as the create path writes them.
                tempNode.Attributes.GetNamedItem("type").Value = svcCntrInfo.Type;                
                tempNode.Attributes.GetNamedItem("active").Value = svcCntrInfo.Active.ToString();                
                
                // iterate through all the child nodes and delete them
                 XmlNode childNode = tempNode.FirstChild;
                // Every child is removed, including any text or comment nodes, so the imported
                // init data ends up as FirstChild, which the Get methods read.
                while(childNode != null) {
                    tempNode.RemoveChild(childNode);
                    childNode = tempNode.FirstChild;
                }

                 XmlNode initDataNode;
                initDataNode = _serviceRegistryXml.ImportNode(newDoc.DocumentElement, true);
                // ImportNode with deep true copies the whole element tree from the parsed document
                // into this one; a node owned by another document could not be appended directly.
                tempNode.AppendChild(initDataNode);

                // save the xml
                _serviceRegistryXml.Save(_dataSource);
            }
        }

        /// <summary>
        /// Removes the named container entry from its parent and saves; it touches no file besides
        /// the registry.
        /// </summary>
        public void DeleteServiceContainerInformation(string svcCntrName, 
            bool deleteAssociatedAssembly) {
            lock(this) {
                // Do validations
                
                // Check for name
                if(svcCntrName == null || 
                    svcCntrName.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'name' cannot be null or empty", "svcCntrName");
                }
                
                XmlNode serviceContainerInfoNode;
                
                // fetch the service container to be deleted
                serviceContainerInfoNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer/serviceContainer[@name=\"" + 
                    svcCntrName + "\"]");
                // As with container types, a missing section is reported as a missing entry.
                if(serviceContainerInfoNode == null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainer do not exists [{0}]", svcCntrName));
                }
                
                // delete the service container information
                serviceContainerInfoNode.ParentNode.RemoveChild(serviceContainerInfoNode);
                _serviceRegistryXml.Save(_dataSource);
            }
        }
    
        /// <summary>
        /// Reads one container entry; InitData is the full markup of its first child, so a child
        /// element Settings with attribute Port set to 80 comes back as that whole element as text.
        /// </summary>
        public ServiceContainerInformation GetServiceContainerInformation(string svcCntrName) {
            lock(this) {
                // Do validations
                
                // Check for name
                if(svcCntrName == null || 
                    svcCntrName.Length <= 0) {
                    throw new ArgumentException("ServiceContainer 'name' cannot be null or empty", "svcCntrName");
                }
                
                 XmlNode serviceContainerNode, tempNode;
                 
                // Check for the existance of serviceContainer node
                serviceContainerNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer");
                if(serviceContainerNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainer node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // fetch the service container
                tempNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer/serviceContainer[@name=\"" + 
                    svcCntrName + "\"]");
                if(tempNode == null) {
                    throw new ApplicationException(
                        String.Format("ServiceContainer do not exists [{0}]", svcCntrName));
                }

                ServiceContainerInformation svcCntrInfo = new ServiceContainerInformation();
                svcCntrInfo.Name = tempNode.Attributes.GetNamedItem("name").Value;
                svcCntrInfo.Type = tempNode.Attributes.GetNamedItem("type").Value;
                // Convert.ToBoolean accepts True or False in any letter case and throws
                // FormatException on other text.
                svcCntrInfo.Active = Convert.ToBoolean(tempNode.Attributes.GetNamedItem("active").Value);                

                // Relies on the init-data element being the first child, which Create and Modify
                // both arrange.
                svcCntrInfo.InitData = tempNode.FirstChild.OuterXml;
                
                return svcCntrInfo;
            }
        }
        
        /// <summary>
        /// Lists every container in document order with the same field rules as the single Get; an
        /// empty section gives an empty array.
        /// </summary>
        public ServiceContainerInformation[] GetAllServiceContainersInformation() {
            lock(this) {
                ArrayList arrL = new ArrayList();
                
                 XmlNode serviceContainerNode;
                 XmlNodeList serviceContainerNodeList;
                 
                // Check for the existance of serviceContainer node
                serviceContainerNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer");
                if(serviceContainerNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainer node not found in the service registry xml [{0}]", _dataSource));
                }
                
                // fetch all the service containers
                serviceContainerNodeList = _serviceRegistryXml.DocumentElement.SelectNodes("welrano.net.serviceContainer/serviceContainer");
                // Each entry is read with the attributes and first child the create path writes.
                foreach(XmlNode tempNode in serviceContainerNodeList) {
                    ServiceContainerInformation svcCntrInfo = new ServiceContainerInformation();
                    svcCntrInfo.Name = tempNode.Attributes.GetNamedItem("name").Value;
                    svcCntrInfo.Type = tempNode.Attributes.GetNamedItem("type").Value;
                    svcCntrInfo.Active = Convert.ToBoolean(tempNode.Attributes.GetNamedItem("active").Value);                

                     XmlNode initDataNode = tempNode.FirstChild;
                    svcCntrInfo.InitData = initDataNode.OuterXml;

                    arrL.Add(svcCntrInfo);
                }

                return (ServiceContainerInformation[])arrL.ToArray(typeof(ServiceContainerInformation));
            }
        }
        
        /// <summary>
        /// Removes every container entry and saves once; no file other than the registry is
        /// touched.
        /// </summary>
        public void DeleteAllServiceContainersInformation(bool deleteAssociatedAssemblies) {
            lock(this) {
                 XmlNode serviceContainerNode;
                 XmlNodeList serviceContainerNodeList;
                 
                // Check for the existance of serviceContainer node
                serviceContainerNode = _serviceRegistryXml.DocumentElement.SelectSingleNode("welrano.net.serviceContainer");
                if(serviceContainerNode == null) {
                    throw new ApplicationException(
                        String.Format("welrano.net.serviceContainer node not found in the service registry xml [{0}]", _dataSource));
                }
                
                serviceContainerNodeList = _serviceRegistryXml.DocumentElement.SelectNodes("welrano.net.serviceContainer/serviceContainer");
                // Each entry is removed from the section element, which itself stays for later
                // creates.
                foreach(XmlNode tempNode in serviceContainerNodeList) {
                    // Delete the childs
                    serviceContainerNode.RemoveChild(tempNode);
                }
                
                _serviceRegistryXml.Save(_dataSource);
            }
        }

        /// <summary>
        /// Throws ArgumentException unless the path resolves to a location inside the entry
        /// assembly's folder; callers run it before each assembly write or delete.
        /// </summary>
        private static void CheckInsideApplicationFolder(string path) {
            string baseDir = Path.GetFullPath(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            // The trailing separator stops a sibling folder with the same prefix from passing:
            // base /opt/app/ rejects /opt/app2/x.dll, which a bare /opt/app would accept.
            if(!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                baseDir += Path.DirectorySeparatorChar;
            }
            // With a backslash separator, as on Windows, paths compare without regard to case;
            // elsewhere the comparison is exact.
            StringComparison comparison = Path.DirectorySeparatorChar == '\\' ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // GetFullPath resolves relative parts first: /opt/app/svc/../../etc/x.dll becomes
            // /opt/etc/x.dll and is rejected, while /opt/app/svc/x.dll passes.
            if(!Path.GetFullPath(path).StartsWith(baseDir, comparison)) {
                throw new ArgumentException(
                    String.Format("Assembly path [{0}] lies outside the application folder", path), "path");
            }
        }
    }
}
