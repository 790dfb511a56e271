/*
 * Checks each instruction type in two ways. Install runs it inside a single default component, and
 * the Instructions helper parses it alone to test load-time validation. A manifest problem is
 * expected to surface as ApplicationException while parsing. A failure while running is expected
 * as ToolsetInstructionException from Install. Registry cases act on the per-test HKCU key from
 * the base class. The Exec and process cases start sh, sleep and head, so they rely on a Unix-like
 * host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using ToolsetManagement.Core;
using Xunit;

namespace ToolsetManagement.Core.Tests
{
    public class InstructionTests : ToolsetTestBase
    {
        /// <summary>
        /// Writes the block's name to the "Ran" value, so a Condition test can read back which
        /// branch ran. Each later Install overwrites it.
        /// </summary>
        private string Mark(string block)
        {
            return Reg("<Set Name=\"Ran\" Type=\"REG_SZ\" Value=\"" + block + "\"/>");
        }

        [Fact]
        public void RegistrySetsChecksAndRemoves()
        {
            // The value names probe how Remove matches names. "tmp*" should take tmp1 and tmp2.
            // "x.y" must not match xzy, and "C++" must be taken literally. The keep entries show
            // what must survive.
            Component(Reg("<Set Name=\"Url\" Type=\"REG_SZ\" Value=\"http://host/Path\"/><Set Name=\"tmp1\" Type=\"Key\" Value=\"1\"/>"
                + "<Set Name=\"tmp2\" Type=\"REG_SZ\" Value=\"2\"/><Set Name=\"keep\" Type=\"REG_SZ\" Value=\"3\"/><Set Name=\"x.y\" Type=\"REG_SZ\" Value=\"4\"/>"
                + "<Set Name=\"xzy\" Type=\"REG_SZ\" Value=\"5\"/><Set Name=\"C++\" Type=\"REG_SZ\" Value=\"6\"/>")).Install();
            // The subkeys are made directly so the later Remove of "tmp*" can be seen to delete
            // the matching subkey and leave keepsub.
            Registry.CurrentUser.CreateSubKey(Key + "\\tmpsub").Close();
            Registry.CurrentUser.CreateSubKey(Key + "\\keepsub").Close();
            Assert.Equal("http://host/Path", RegValue("Url"));

            // An exact match passes. A match that differs only in case passes with
            // CaseInsensitive. With Format URI, a difference only in the host's case also passes.
            // Without those options, a case difference fails, and so does a different path.
            Component(Reg("<Check Name=\"Url\" Type=\"REG_SZ\" Value=\"http://host/Path\"/>")).Install();
            Component(Reg("<Check Name=\"Url\" Type=\"REG_SZ\" Value=\"HTTP://HOST/PATH\" CaseInsensitive=\"true\"/>")).Install();
            Component(Reg("<Check Name=\"Url\" Type=\"REG_SZ\" Value=\"http://HOST/Path\" Format=\"URI\"/>")).Install();
            Assert.Throws<ToolsetInstructionException>(() => Component(Reg("<Check Name=\"Url\" Type=\"REG_SZ\" Value=\"http://HOST/Path\"/>")).Install());
            Assert.Throws<ToolsetInstructionException>(() => Component(Reg("<Check Name=\"Url\" Type=\"REG_SZ\" Value=\"http://host/other\"/>")).Install());

            Component(Reg("<Remove Name=\"tmp*\"/><Remove Name=\"x.y\"/><Remove Name=\"C++\"/>")).Install();
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Key))
            {
                // Only keep, Url and xzy survive, which shows the wildcard, the dot and the plus
                // signs matched as intended.
                Assert.Equal(new[] { "keep", "Url", "xzy" }, rk.GetValueNames().OrderBy(n => n));
                Assert.Equal(new[] { "keepsub" }, rk.GetSubKeyNames());
            }
        }

        [Fact]
        public void RegistryCheckIfExistsReportsMissingKeyWithErrMsg()
        {
            // The attributes argument adds ErrMsg to the Registry element. Its {0} is expected to
            // be filled with the key path when the key is missing.
            ToolsetComponent component = Component(Reg("<CheckIfExists/>", " ErrMsg=\"Missing {0}\""));

            ToolsetInstructionException ex = Assert.Throws<ToolsetInstructionException>(() => component.Install());

            Assert.Equal("Missing " + Key, ex.Message);
        }

        [Fact]
        public void RegistryActionsWithoutTypeOrValueFailAtLoad()
        {
            // Check without Type fails, and so does Set without Value. Set with REG_DWORD fails at
            // load even though it has a Value.
            Assert.Throws<ApplicationException>(() => Instructions(Reg("<Check Name=\"V\" Value=\"1\"/>")));
            Assert.Throws<ApplicationException>(() => Instructions(Reg("<Set Name=\"V\" Type=\"REG_SZ\"/>")));
            Assert.Throws<ApplicationException>(() => Instructions(Reg("<Set Name=\"V\" Type=\"REG_DWORD\" Value=\"1\"/>")));
        }

        [Fact]
        public void EnvironmentLoadsAnyCaseAndChecksMachineVariable()
        {
            // Action is matched without regard to case. Check and Set need a Value, and Remove
            // needs a Name.
            Assert.Single(Instructions("<Environment Action=\"rEMOVE\" Name=\"V\"/>"));
            Assert.Throws<ApplicationException>(() => Instructions("<Environment Action=\"Check\" Name=\"V\"/>"));
            Assert.Throws<ApplicationException>(() => Instructions("<Environment Action=\"Set\" Name=\"V\"/>"));
            Assert.Throws<ApplicationException>(() => Instructions("<Environment Action=\"Remove\"/>"));

            // A fresh GUID name ensures the variable does not exist. The error is expected to
            // quote the expected value with {TOOLSETDIR} expanded to Dir's full path.
            string name = "TOOLSET_TEST_" + Guid.NewGuid().ToString("N");
            ToolsetComponent component = Component("<Environment Action=\"Check\" Name=\"" + name + "\" Value=\"{TOOLSETDIR}\"/>");
            ToolsetInstructionException ex = Assert.Throws<ToolsetInstructionException>(() => component.Install());
            Assert.Contains("\"" + Path.GetFullPath(Dir) + "\"", ex.Message);
        }

        [Fact]
        public void ExecRunsProgramInWorkingDirectoryAndReportsFailures()
        {
            // pwd writes into the working directory. out.txt appearing in Dir and holding Dir's
            // path shows that WorkingDirectory was expanded and used.
            Component("<Exec Program=\"sh\" Path=\"/bin\" Arguments='-c \"pwd > out.txt\"' WorkingDirectory=\"{TOOLSETDIR}\"/>").Install();
            Assert.Equal(Path.GetFullPath(Dir), File.ReadAllText(Path.Combine(Dir, "out.txt")).Trim());

            // Putting {TOOLSETDIR} in the program name makes the raw and expanded names differ, so
            // the exception text can be checked for both forms.
            ToolsetComponent missing = Component("<Exec Program=\"no-such-program-{TOOLSETDIR}\" Silent=\"true\"/>");
            string text = Assert.Throws<ToolsetInstructionException>(() => missing.Install()).ToString();
            Assert.Contains("Program=no-such-program-{TOOLSETDIR}", text);
            Assert.Contains("ExpandedProgram=no-such-program-" + Path.GetFullPath(Dir), text);

            // An Exec without a Program attribute is rejected at load.
            Assert.Throws<ApplicationException>(() => Instructions("<Exec Arguments=\"x\"/>"));
        }

        [Fact]
        public async Task ExecSilentDoesNotBlockOnLargeOutput()
        {
            // Writes 300000 bytes to stdout and then 300000 to stderr. That is enough output that
            // an unread pipe would fill and stall the child. The &amp; is the XML escape for the &
            // in the redirect.
            ToolsetComponent component = Component("<Exec Program=\"sh\" Arguments='-c \"head -c 300000 /dev/zero; head -c 300000 /dev/zero >&amp;2\"' Silent=\"true\"/>");

            Task install = Task.Run(() => component.Install());

            // The 30-second delay acts as a timeout. Assert.Same passes only if Install finished
            // first instead of hanging.
            Assert.Same(install, await Task.WhenAny(install, Task.Delay(TimeSpan.FromSeconds(30))));
        }

        [Fact]
        public void CheckOperatingSystemMatchesPlatformAndVersion()
        {
            // Expects the test host to be 64-bit. An unmatched Version is expected to name
            // "Unknown" as the detected version in the error.
            Component("<CheckOperatingSystem Platform=\"64\"/>").Install();
            Assert.Throws<ToolsetInstructionException>(() => Component("<CheckOperatingSystem Platform=\"32\"/>").Install());
            ToolsetInstructionException ex = Assert.Throws<ToolsetInstructionException>(() => Component("<CheckOperatingSystem Version=\"Win95\"/>").Install());
            Assert.Contains("\"Unknown\"", ex.Message);
        }

        [Fact]
        public void ConditionRunsFirstPassingBlock()
        {
            // An empty Test passes. A Test holding Fail fails, because Fail throws.
            string pass = "<Test/>", fail = "<Test><Fail/></Test>";
            Component("<Condition><If>" + pass + "<WhenTrue>" + Mark("If") + "</WhenTrue></If><Else>" + Mark("Else") + "</Else></Condition>").Install();
            Assert.Equal("If", RegValue("Ran"));
            // The two failing blocks are skipped, and the passing ElseIf runs before Else is
            // reached.
            Component("<Condition><If>" + fail + "<WhenTrue/></If><ElseIf>" + fail + "<WhenTrue/></ElseIf><ElseIf>" + pass + "<WhenTrue>" + Mark("ElseIf") + "</WhenTrue></ElseIf><Else>" + Mark("Else") + "</Else></Condition>").Install();
            Assert.Equal("ElseIf", RegValue("Ran"));
            Component("<Condition><If>" + fail + "<WhenTrue/></If><ElseIf>" + fail + "<WhenTrue/></ElseIf><Else>" + Mark("Else") + "</Else></Condition>").Install();
            Assert.Equal("Else", RegValue("Ran"));

            // With a failing If and no Else, Fail's own exception is expected to escape from
            // Install rather than being treated as a false test.
            ToolsetComponent lone = Component("<Condition><If>" + fail + "<WhenTrue/></If></Condition>");
            Assert.Equal("Fail instruction executed.", Assert.Throws<ToolsetInstructionException>(() => lone.Install()).Message);
        }

        [Fact]
        public void ConditionWithoutOneIfOrBlockPartsFailsAtLoad()
        {
            // A Condition needs exactly one If, and an If needs both Test and WhenTrue.
            Assert.Throws<ApplicationException>(() => Instructions("<Condition><Else/></Condition>"));
            Assert.Throws<ApplicationException>(() => Instructions("<Condition><If><Test/><WhenTrue/></If><If><Test/><WhenTrue/></If></Condition>"));
            Assert.Throws<ApplicationException>(() => Instructions("<Condition><If><WhenTrue/></If></Condition>"));
            Assert.Throws<ApplicationException>(() => Instructions("<Condition><If><Test/></If></Condition>"));
        }

        [Fact]
        public void CheckExeRunningThrowsWhileProcessRuns()
        {
            // The running process is named sleep, yet the check is given sleep.exe and is expected
            // to find it.
            Process sleep = Process.Start("sleep", "60");
            try
            {
                ToolsetComponent component = Component("<CheckExeRunning Name=\"sleep.exe\"/>");
                ToolsetInstructionException ex = Assert.Throws<ToolsetInstructionException>(() => component.Install());
                Assert.Equal("The following application must be closed before continuing:", ex.Message);

                Component("<CheckExeRunning Name=\"no-such-process.exe\"/>").Install();
            }
            finally
            {
                // Killed in finally so the 60-second sleep does not outlive a failed assertion.
                sleep.Kill();
            }

            // sh keeps starting and ending short-lived true processes. All 20 checks for true.exe
            // are expected to finish without an exception.
            Process churn = Process.Start("sh", "-c \"while :; do /bin/true; done\"");
            try
            {
                ToolsetComponent other = Component("<CheckExeRunning Name=\"true.exe\" Description=\"Other\"/>");
                for (int i = 0; i < 20; i++)
                {
                    other.Install();
                }
            }
            finally
            {
                churn.Kill();
            }
        }
    }
}
