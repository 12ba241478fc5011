using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;
using Xunit;

namespace ConfigRemoteMgmt.Tests
{
    public class ProgramTests
    {
        private const string WinRMKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WSMAN\Service";
        private const string AliceSid = "S-1-5-21-3623811015-3361044348-30300820-1105";
        private const string BobSid = "S-1-5-21-3623811015-3361044348-30300820-1106";
        private const string UsersGroup = "Obrotro Users";
        private const string ActionsGroup = "Obrotro Actions Users";

        private static string RootSddl(StandInMachine machine)
        {
            // A missing value reads as "", so the assertions below also hold when nothing was
            // written.
            return machine.Value(WinRMKey, "rootSDDL")?.Value ?? "";
        }

        private static int Count(string text, string part)
        {
            // Split gives one more piece than there are occurrences: "a,b,c" split on "," gives 3
            // pieces, so the count is 2.
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>
        /// No switches, or /configure without a value, must exit 1 and print the usage.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("/configure")]
        public void BadInputShowsUsage(params string[] switches)
        {
            using (var machine = new StandInMachine())
            {
                Assert.Equal(1, machine.Run(switches));
                Assert.Contains("Usage: ConfigRemoteMgmt.exe", machine.Output);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConfigRASetsPoliciesAndDComPermissions(bool serverHasNoLaunchPermission)
        {
            using (var machine = new StandInMachine())
            {
                const string appId = @"HKCR\AppID\{F8FD03A6-DDD9-4C1B-84EE-58159476A0D7}";
                Func<string, RawAcl> acl = name => new RawSecurityDescriptor(Convert.FromBase64String(machine.Value(appId, name).Value), 0).DiscretionaryAcl;
                // The ACE counts are taken before the run, so the assertions below check the
                // growth.
                int launchAces = acl("LaunchPermission").Count, accessAces = acl("AccessPermission").Count;
                // Major version 5 expects the Terminal Server policy key and unchanged DCOM
                // permissions. Later versions expect one new ACE in each list.
                bool vista = Environment.OSVersion.Version.Major > 5;
                if (serverHasNoLaunchPermission && vista)
                {
                    // COM then applies the machine-wide default, which the new entry is added to.
                    launchAces = new RawSecurityDescriptor(Convert.FromBase64String(machine.Value(@"HKLM\SOFTWARE\Microsoft\Ole", "DefaultLaunchPermission").Value), 0).DiscretionaryAcl.Count;
                    var launch = machine.Value(appId, "LaunchPermission");
                    var values = launch.Document;
                    // The LaunchPermission value is removed and the values file saved, so the
                    // program finds no LaunchPermission on the AppID.
                    launch.Remove();
                    values.Save(machine.ValuesFile(appId));
                }

                Assert.Equal(0, machine.Run("/configra"));

                string policies = @"HKLM\SYSTEM\CurrentControlSet\Control\" + (vista ? "Remote Assistance" : "Terminal Server");
                Assert.Equal("1", machine.Value(policies, "fAllowToGetHelp").Value);
                Assert.Contains("firewall service is Not Running", machine.Output);
                Assert.Equal(launchAces + (vista ? 1 : 0), acl("LaunchPermission").Count);
                Assert.Equal(accessAces + (vista ? 1 : 0), acl("AccessPermission").Count);
                if (vista)
                {
                    // The new ACE must come first and allow the built-in Administrators group.
                    foreach (var permission in new[] { Tuple.Create("LaunchPermission", 21), Tuple.Create("AccessPermission", 5) })
                    {
                        var ace = (CommonAce)acl(permission.Item1)[0];
                        Assert.Equal(AceQualifier.AccessAllowed, ace.AceQualifier);
                        Assert.Equal("S-1-5-32-544", ace.SecurityIdentifier.Value);
                        Assert.Equal(permission.Item2, ace.AccessMask);
                    }
                }
            }
        }

        [Fact]
        public void ConfigRAFailsWithoutFirewallServiceOrRightsOnPolicies()
        {
            using (var machine = new StandInMachine())
            {
                // Deleting the MpsSvc key leaves no firewall service, which must make /configra
                // fail.
                Directory.Delete(Path.GetDirectoryName(machine.ValuesFile(@"HKLM\SYSTEM\CurrentControlSet\Services\MpsSvc")), true);

                Assert.Equal(1, machine.Run("/configra"));
            }
            using (var machine = new StandInMachine())
            {
                // The policy keys cannot be created under this key; root is kept out by the
                // immutable attribute.
                string key = "'" + Path.GetDirectoryName(machine.ValuesFile(@"HKLM\SYSTEM\CurrentControlSet")) + "'";
                // Errors from chattr are discarded because they occur when not running as root or
                // when the file system lacks the attribute.
                Process.Start("sh", "-c \"chmod a-w " + key + "; chattr +i " + key + " 2>/dev/null\"").WaitForExit();
                try
                {
                    Assert.Equal(1, machine.Run("/configra"));
                    Assert.Contains("firewall service is Not Running", machine.Output);
                }
                finally
                {
                    Process.Start("sh", "-c \"chattr -i " + key + " 2>/dev/null; chmod u+w " + key + "\"").WaitForExit();
                }
            }
        }

        [Fact]
        public void ConfigWinRMStartsTheServiceAutomatically()
        {
            using (var machine = new StandInMachine())
            {
                Assert.Equal(0, machine.Run("/configwinrm"));

                const string service = @"HKLM\SYSTEM\CurrentControlSet\Services\WinRM";
                Assert.Equal("2", machine.Value(service, "Start").Value);
                Assert.Equal("4", machine.Value(service, "Status").Value);
            }
        }

        [Fact]
        public void ConfigWinRMUserGrantsAccessAndUsersGroup()
        {
            using (var machine = new StandInMachine())
            {
                Assert.Equal(0, machine.Run("/configwinrmuser", @"EXAMPLE\alice"));

                // Alice's ACE must follow directly after the Administrators full-access entry.
                Assert.Contains("(A;;GA;;;BA)(A;;GXGR;;;" + AliceSid + ")", RootSddl(machine));
                Assert.Equal(new[] { "WinNT://EXAMPLE/alice" }, machine.Members(UsersGroup));
                // Without /all, the actions group gets no Members value at all.
                Assert.Null(machine.Value(@"HKLM\SAM\Groups\" + ActionsGroup, "Members"));
                // The users group itself must end up as a member of Performance Monitor Users.
                Assert.Contains(machine.Members("Performance Monitor Users"), m => m.EndsWith("/" + UsersGroup));
            }
        }

        [Fact]
        public void ConfigWinRMUserReturnsWhenWinRMWritesMoreThanAPipeHolds()
        {
            using (var machine = new StandInMachine())
            {
                // winrm echoes the new RootSDDL, here over 64 KB long.
                string file = machine.ValuesFile(WinRMKey);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Each ACE is 56 characters, so 1200 of them make 67,200 bytes, which is more than
                // a 64 KB pipe buffer.
                string aces = string.Concat(Enumerable.Range(2000, 1200).Select(n => "(A;;GXGR;;;S-1-5-21-3623811015-3361044348-30300820-" + n + ")"));
                File.WriteAllText(file, "<values>\n<value name=\"rootSDDL\"\ntype=\"string\">O:NSG:BAD:P(A;;GA;;;BA)" + aces + "</value>\n</values>\n");

                var run = Task.Run(() => machine.Run("/configwinrmuser", @"EXAMPLE\alice"));
                // The one-minute bound turns a stuck read of winrm's output into a failure instead
                // of a hung test run.
                Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "The program did not return.");
                Assert.Equal(0, run.Result);
                Assert.Contains(AliceSid, RootSddl(machine));
            }
        }

        [Fact]
        public void ConfigWinRMUserAllGrantsDomainGroupBothGroups()
        {
            using (var machine = new StandInMachine())
            {
                Assert.Equal(0, machine.Run("/configwinrmuser", @"EXAMPLE\Helpdesk", "/all"));

                Assert.Equal(new[] { "WinNT://EXAMPLE/Helpdesk" }, machine.Members(UsersGroup));
                Assert.Equal(new[] { "WinNT://EXAMPLE/Helpdesk" }, machine.Members(ActionsGroup));
            }
        }

        [Fact]
        public void RemoveWinRMUserTakesBackOnlyThatAccount()
        {
            using (var machine = new StandInMachine())
            {
                Assert.Equal(0, machine.Run("/configwinrmuser", @"EXAMPLE\bob", "/all"));
                Assert.Equal(0, machine.Run("/configwinrmuser", @"EXAMPLE\alice", "/all"));

                Assert.Equal(0, machine.Run("/removewinrmuser", @"EXAMPLE\alice"));

                Assert.DoesNotContain(AliceSid, RootSddl(machine));
                // Bob's ACE must stay in place, directly after the Administrators entry.
                Assert.Contains("(A;;GA;;;BA)(A;;GXGR;;;" + BobSid + ")", RootSddl(machine));
                Assert.Equal(new[] { "WinNT://EXAMPLE/bob" }, machine.Members(UsersGroup));
                Assert.Equal(new[] { "WinNT://EXAMPLE/bob" }, machine.Members(ActionsGroup));
            }
        }

        [Fact]
        public void RepeatedGrantKeepsOneEntryAndOneMembership()
        {
            using (var machine = new StandInMachine())
            {
                Assert.Equal(0, machine.Run("/configwinrmuser", @"EXAMPLE\alice"));
                // The same account in different case must not add a second ACE or membership.
                Assert.Equal(0, machine.Run("/configwinrmuser", @"example\Alice"));

                Assert.Equal(1, Count(RootSddl(machine), AliceSid));
                Assert.Single(machine.Members(UsersGroup));
                Assert.Single(machine.Members("Performance Monitor Users"));
            }
        }

        [Fact]
        public void GrantFailsForUnknownAccountOrWithoutDomain()
        {
            using (var machine = new StandInMachine())
            {
                Assert.Equal(1, machine.Run("/configwinrmuser", @"EXAMPLE\nobody"));
                Assert.Contains("Could not find the account", machine.Output);
                // A failed lookup must stop before any group membership is written.
                Assert.Null(machine.Value(@"HKLM\SAM\Groups\" + UsersGroup, "Members"));
                Assert.Empty(machine.Members("Performance Monitor Users"));

                // Deleting the SAM\Domain values makes the machine count as not joined to a
                // domain.
                File.Delete(machine.ValuesFile(@"HKLM\SAM\Domain"));
                Assert.Equal(1, machine.Run("/configwinrmuser", @"EXAMPLE\alice"));
                Assert.Contains("not joined to a domain", machine.Output);
                // Without a domain, no RootSDDL may be written.
                Assert.Equal("", RootSddl(machine));
            }
        }
    }
}
