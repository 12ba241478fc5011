using System;
using System.Linq;
using System.Text;
using System.Management;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;

namespace ConfigRemoteMgmt
{
    class Utils
    {
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(
                                                [In] byte[] SecurityDescriptor,
                                                [In] int RequestedStringSDRevision,
                                                [In] SECURITY_INFORMATION SecurityInformation,
                                                out IntPtr StringSecurityDescriptor,
                                                out int StringSecurityDescriptorLen
                                                );

        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
                                                [In] string StringSecurityDescriptor,
                                                [In] uint StringSDRevision,
                                                out IntPtr SecurityDescriptor,
                                                out int SecurityDescriptorSize
                                                );

        [DllImport("AdvAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            IntPtr Sid,
            ref int cbSid,
            System.Text.StringBuilder ReferencedDomainName,
            ref int cchReferencedDomainName,
            out SID_NAME_USE peUse);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);


        public enum SECURITY_INFORMATION : uint
        {
            OWNER_SECURITY_INFORMATION = (0X00000001),
            GROUP_SECURITY_INFORMATION = (0X00000002),
            DACL_SECURITY_INFORMATION = (0X00000004),
            SACL_SECURITY_INFORMATION = (0X00000008),
            PROTECTED_DACL_SECURITY_INFORMATION = (0x80000000),
            PROTECTED_SACL_SECURITY_INFORMATION = (0x40000000),
            UNPROTECTED_DACL_SECURITY_INFORMATION = (0x20000000),
            UNPROTECTED_SACL_SECURITY_INFORMATION = (0x10000000)
        }
        public enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// Only a not-found error means not joined. Any other failure, such as an unreachable
        /// domain, is treated as joined.
        /// </summary>
        public static bool IsDomainJoined()
        {
            try
            {
                System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                return false;
            }
            catch (Exception)
            {
            }
            return true;
        }

        public static void SetDComPermissions(string appGuid, string permissionName, AceFlags aceFlags, AceQualifier aceQualifier, int maskValue, SecurityIdentifier sid)
        {
            Object security_descriptor;
            // Reads the binary descriptor stored under the AppID. When it holds none, COM applies
            // the machine-wide default, so that is the starting point.
            security_descriptor = Registry.GetValue(@"HKEY_CLASSES_ROOT\AppID\{" + appGuid + "}", permissionName, null) ??
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Ole", "Default" + permissionName, null);

            var newPermissionAce = new CommonAce(aceFlags, aceQualifier, maskValue, sid, false, null);
            RawSecurityDescriptor raw_security_descriptor = new RawSecurityDescriptor((byte[])security_descriptor, 0);
            // Placed at index 0 with no duplicate check, so the ACE is evaluated before every
            // existing entry.
            raw_security_descriptor.DiscretionaryAcl.InsertAce(0, newPermissionAce);

            byte[] array = new byte[raw_security_descriptor.BinaryLength];
            raw_security_descriptor.GetBinaryForm(array, 0);
            Registry.SetValue(@"HKEY_CLASSES_ROOT\AppID\{" + appGuid + "}", permissionName, array);
        }

        /// <summary>
        /// Returns the WinRM root SDDL with the trustee's ACE added or removed. When rootSDDL is
        /// absent, the built-in default descriptor is used as the starting point.
        /// </summary>
        public static string GetModifiedSDDL(string registryKey, AceFlags aceFlags, AceQualifier aceQualifier, int maskValue, SecurityIdentifier sid, bool disableUser)
        {
            Object rootSDDL = Registry.GetValue(registryKey, "rootSDDL", null);
            // policy default value - "O:NSG:BAD:P(A;;GA;;;BA)S:P(AU;FA;GA;;;WD)(AU;SA;GWGX;;;WD)"
            if (rootSDDL == null)
            {
                Console.WriteLine("Current SDDL for WinRM is default");
                rootSDDL = "O:NSG:BAD:P(A;;GA;;;BA)S:P(AU;FA;GA;;;WD)(AU;SA;GWGX;;;WD)";
            }
            CommonAce newPermissionAce = new CommonAce(aceFlags, aceQualifier, maskValue, sid, false, null);

            RawSecurityDescriptor raw_security_descriptor = new RawSecurityDescriptor(rootSDDL.ToString());
            Int32 aclIndex = -1;
            // existingAceIndex is -1 when an ACE of the same type for this SID already exists;
            // aclIndex then holds its position.
            int existingAceIndex = FindIndexInDacl(newPermissionAce, raw_security_descriptor.DiscretionaryAcl, out aclIndex);
            if (disableUser)
            {
                // Removes only the first matching ACE. Nothing changes when the trustee has no ACE
                // of this type.
                if (aclIndex != -1) raw_security_descriptor.DiscretionaryAcl.RemoveAce(aclIndex);
            }
            else
            {
                // Inserts only when no ACE for this SID and type exists, so repeated grants do not
                // duplicate. Existing access masks are left unchanged.
                if (existingAceIndex > -1)
                {
                    raw_security_descriptor.DiscretionaryAcl.InsertAce(existingAceIndex, newPermissionAce);
                }
            }

            return raw_security_descriptor.GetSddlForm(AccessControlSections.All);
        }

        /// <summary>
        /// Returns the canonical insertion point for the new ACE: before the first entry that would
        /// have to follow it. It returns Count when there is no such entry, and -1 when a match
        /// exists (with aclIndex set).
        /// </summary>
        private static int FindIndexInDacl(CommonAce newPermissionAce, RawAcl rawAcl, out Int32 aclIndex)
        {
            int existingAceIndex = 0;
            aclIndex = -1;

            for (existingAceIndex = 0; existingAceIndex < rawAcl.Count; existingAceIndex++)
            {
                if (rawAcl[existingAceIndex] as CommonAce != null &&
                    (rawAcl[existingAceIndex] as CommonAce).SecurityIdentifier.Value == newPermissionAce.SecurityIdentifier.Value &&
                    rawAcl[existingAceIndex].AceType == newPermissionAce.AceType)
                {
                    aclIndex = existingAceIndex;
                    existingAceIndex = -1;
                    break;
                }
                else if ((newPermissionAce.AceType == AceType.AccessDenied && !newPermissionAce.IsInherited &&
                          (rawAcl[existingAceIndex].AceType != AceType.AccessDenied || rawAcl[existingAceIndex].IsInherited)) ||
                         (newPermissionAce.AceType == AceType.AccessAllowed && !newPermissionAce.IsInherited &&
                          (rawAcl[existingAceIndex].AceType != AceType.AccessAllowed || rawAcl[existingAceIndex].IsInherited)))
                {
                    break;
                }
            }
            return existingAceIndex;
        }

        public static bool AddOrRemoveUserToGroup(string username, string groupToAddToName, bool removeUserFromAllNamespaces)
        {
            // "domain\name" is split on the first backslash. A bare name uses an empty domain, so
            // the current domain context is used.
            String[] tokens = username.Split('\\');
            String user_name = username;
            String domainName = "";
            if (tokens.Length > 1)
            {
                domainName = tokens[0];
                user_name = tokens[1];
            }
            DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",Computer");

            PrincipalContext domainContext = new PrincipalContext(ContextType.Domain, domainName);
            GroupPrincipal theGroup = GroupPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine, System.Environment.MachineName), IdentityType.Name, groupToAddToName);
            if (theGroup != null)
            {
                GroupPrincipal groupToAdd = null;
                // Looks the name up as a user first, and as a group only if no user matches.
                UserPrincipal userToAdd = UserPrincipal.FindByIdentity(domainContext, IdentityType.Name, user_name);
                if (userToAdd == null)
                {
                    groupToAdd = GroupPrincipal.FindByIdentity(domainContext, IdentityType.Name, user_name);
                }

                try
                {
                    string memberUserName = userToAdd != null ? String.Format("WinNT://{0}/{1}", userToAdd.Context.Name, userToAdd.SamAccountName) :
                        groupToAdd != null ? String.Format("WinNT://{0}/{1}", groupToAdd.Context.Name, groupToAdd.SamAccountName) : null;
                    // An unknown account is logged but still returns true.
                    if (!String.IsNullOrEmpty(memberUserName))
                    {
                        var group = (DirectoryEntry)theGroup.GetUnderlyingObject();

                        if (removeUserFromAllNamespaces)
                        {
                            Console.WriteLine("Removing " + username + " from " + groupToAddToName + "...");
                            group.Invoke("Remove", new object[] { memberUserName });
                        }
                        else
                        {
                            Console.WriteLine("Adding " + username + " to " + groupToAddToName + "...");
                            group.Invoke("Add", new object[] { memberUserName });
                        }

                        group.CommitChanges();
                    }
                    else
                    {
                        Console.WriteLine("Failed to Add/Modify " + username + " to " + groupToAddToName + "...");
                    }

                    return true;
                }
                catch (System.Runtime.InteropServices.COMException COMEx)
                {
                    // These COM error codes, like the ones in the handler below, are treated as
                    // success, so an already-done add or remove does not fail the run.
                    if (COMEx.ErrorCode == -2147023517)
                    {
                        return true;
                    }
                    if (COMEx.ErrorCode == -2147022676)
                    {
                        return true;
                    }
                    Console.WriteLine("AddOrRemoveUserToGroup COM Error: " + COMEx.Message + " Error Code :" + COMEx.ErrorCode);
                }
                catch (System.Reflection.TargetInvocationException TIEx)
                {
                    COMException ComInnerException = TIEx.InnerException as COMException;
                    if (ComInnerException != null)
                    {
                        if (ComInnerException.ErrorCode == -2147023518)
                        {
                            Console.WriteLine("Already Exists");
                            return true;
                        }
                        else if (ComInnerException.ErrorCode == -2147023519)
                        {
                            Console.WriteLine("Account does not Exists");
                            return true;
                        }

                        Console.WriteLine("AddOrRemoveUserToGroup Target Invocation Error: " + ComInnerException.Message + " Error Code :" + ComInnerException.ErrorCode);

                    }
                    else
                    {
                        Console.WriteLine("AddOrRemoveUserToGroup TargetInvocation Error: " + TIEx.Message);
                    }
                }
                catch (Exception Ex)
                {
                    Console.WriteLine("AddOrRemoveUserToGroup General Error: " + Ex.Message);
                }
                finally
                {
                    localMachine.Close();
                }
            }
            else
            {
                Console.WriteLine("Group " + groupToAddToName + " does not exists in " + System.Environment.MachineName + "...");
                return true;
            }
            // Reached only after a logged error that was not mapped to success.
            return false;
        }

        public static string getExeName()
        {
            // Splits on backslashes only, so a path using forward slashes comes back whole.
            String[] arrExe = System.Environment.GetCommandLineArgs()[0].Split('\\');
            return arrExe[arrExe.Length - 1];

        }

        public static string GetUserOrGroupSidAsString(string userOrgroupName)
        {
            StringBuilder domain = new StringBuilder();
            int cchDomain, cchSID;
            IntPtr pSID = IntPtr.Zero;
            string strSID = "";

            cchSID = 0;
            cchDomain = 0;
            SID_NAME_USE SIDUse;
            // The first call fails by design and only fills in the required SID and domain buffer
            // sizes.
            LookupAccountName(null, userOrgroupName, pSID, ref cchSID, domain, ref cchDomain, out SIDUse);

            pSID = Marshal.AllocHGlobal(cchSID);


            // On failure strSID stays empty, so callers get "" for an unresolved name instead of
            // an exception.
            if (LookupAccountName(null, userOrgroupName, pSID, ref cchSID, domain, ref cchDomain, out SIDUse))
            {
                ConvertSidToStringSid(pSID, ref strSID);
            }
            Marshal.FreeHGlobal(pSID);
            return strSID;
        }

        /// <summary>
        /// Runs winrm.cmd hidden and succeeds only on exit code 0. Standard error is printed when
        /// the exit code is non-zero.
        /// </summary>
        public static bool ConfigureWinRM(string arguments) 
        {
            var startProcess = new ProcessStartInfo
            {
                FileName = System.Environment.SystemDirectory + @"\winrm.cmd",
                Arguments = arguments,
            WindowStyle = ProcessWindowStyle.Hidden,
            UseShellExecute = false,
            RedirectStandardOutput = true,
                RedirectStandardError = true
            };

        try
            {
                using (var proc = Process.Start(startProcess))
                {
                    if(proc != null)
                    { 
                        // Both pipes are read while winrm runs, so a large output cannot fill a
                        // pipe and block it before it exits.
                        proc.BeginOutputReadLine();
                        var error = proc.StandardError.ReadToEndAsync();
                        proc.WaitForExit();
                        if (proc.ExitCode == 0)
                        {
                            return true;
                        }
                        Console.WriteLine(error.Result);
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("WinRM configuration Error: " + Ex.Message);
            }

            return false;
        }

        public static bool CreateLocalGroup(string groupName, string groupDescription)
        {
            bool groupCreated = false;
            DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",Computer");

            try
            {
                // The new group is also added to Performance Monitor Users when that group exists.
                using (DirectoryEntry newGroup = localMachine.Children.Add(groupName, "group"))
                {
                    newGroup.Properties["description"].Add(groupDescription);
                    newGroup.CommitChanges();
                    using (DirectoryEntry  localMonGroup= localMachine.Children.Find("Performance Monitor Users", "group"))
                    {
                        if (localMonGroup != null)
                        {
                            localMonGroup.Invoke("Add", new object[] { newGroup.Path });
                            localMonGroup.CommitChanges();
                        }
                    }
                }

                groupCreated = true;
            }
            catch ( System.Runtime.InteropServices.COMException COMEx)
            {
                // Same error codes as in AddOrRemoveUserToGroup; an already-existing group counts
                // as created.
                if (COMEx.ErrorCode == -2147023517)
                {
                    return true;
                }
                if (COMEx.ErrorCode == -2147022676)
                {
                    return true;
                }
                Console.WriteLine( "Create Group Error: " + COMEx.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine( "Create Group Error: " + ex.Message);
            }
            finally
            {
                localMachine.Close();
            }
            return groupCreated;
        }

        /// <summary>
        /// Any failure, including a timeout or a service that is already running, returns false.
        /// </summary>
        public static bool StartService(String serviceName, int timeoutMilliseconds)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        public static bool StopService(String serviceName, int timeoutMilliseconds)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    // Stopped or stopping services are left alone and count as success.
                    if (service.Status != ServiceControllerStatus.Stopped &&
                        service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        public static void RefreshService(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                service.Refresh();
            }
        }
        public static void SetServiceStartType(string serviceName, string serviceStartType)
        {
            var servicePath = new ManagementPath();
            servicePath.Server = System.Environment.MachineName;
            servicePath.NamespacePath = @"root\CIMV2";
            // The service name is inserted into the WMI path unescaped, so a name containing a
            // quote breaks the path.
            servicePath.RelativePath = "Win32_Service.Name='" + serviceName + "'";
            using (ManagementObject service = new ManagementObject(servicePath))
            {
                ManagementBaseObject inParameters;
                inParameters = service.GetMethodParameters("ChangeStartMode");
                inParameters["StartMode"] = serviceStartType;
                // The WMI return value is ignored, so a rejected start mode goes unnoticed.
                service.InvokeMethod("ChangeStartMode", inParameters, null);
            }

        }


    }
}
