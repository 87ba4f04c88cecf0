using System;
using System.Windows.Forms;
using Microsoft.Win32;
using norsaRen.options;
using Xunit;

namespace norsaRen.Tests
{
    /// <summary>
    /// The settings in the registry (Mono keeps it under ~/.mono/registry) and the settings
    /// dialog, under Xvfb.
    /// </summary>
    public class OptionsTests
    {
        private const string SettingsKey = @"Software\Zallavex\norsaRen";

        [Fact]
        public void ParseParametersSetsNamedOptionsAndSkipsAnUnknownName()
        {
            Options.parseParameters(new[] { "SipUser=alice", "/DisconnectOnLock", "/NoSuchOption", "SipPort=5080" });

            Assert.Equal("alice", Options.SipUser);
            Assert.True(Options.DisconnectOnLock);
            Assert.Equal("5080", Options.SipPort);
        }

        [Fact]
        public void IsFirstRunOnlyWhenTheSettingsKeyWasMissingAtStart()
        {
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);

            Assert.True(IsFirstRunOfANewStart());
            Assert.False(IsFirstRunOfANewStart());
        }

        [Fact]
        public void AutoStartWritesAndRemovesTheRunEntryOfThisExe()
        {
            Options.AutoStart = true;
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                Assert.Equal("\"" + typeof(Options).Assembly.Location + "\"", run.GetValue("norsaRen"));
            }
            Assert.True(Options.AutoStart);

            Options.AutoStart = false;
            Assert.False(Options.AutoStart);
        }

        [Fact]
        public void OptionsDialogOkWritesBothPanelsAndCancelWritesNothing()
        {
            Options.HideMainWindow = false;
            Options.SipDomain = "pbx.before";

            Assert.Equal(DialogResult.Cancel, ChangeBothPanelsAndClick("cancelButton"));
            Assert.False(Options.HideMainWindow);
            Assert.Equal("pbx.before", Options.SipDomain);

            Assert.Equal(DialogResult.OK, ChangeBothPanelsAndClick("okButton"));
            Assert.True(Options.HideMainWindow);
            Assert.Equal("pbx.after", Options.SipDomain);
        }

        /// <summary>
        /// Options in a new application domain, as at a new start of the program.
        /// </summary>
        private static bool IsFirstRunOfANewStart()
        {
            AppDomain start = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                start.DoCallBack(() => AppDomain.CurrentDomain.SetData("IsFirstRun", Options.IsFirstRun));
                return (bool)start.GetData("IsFirstRun");
            }
            finally
            {
                AppDomain.Unload(start);
            }
        }

        private static DialogResult ChangeBothPanelsAndClick(string button)
        {
            using (OptionsDialog dialog = new OptionsDialog())
            {
                dialog.Shown += (sender, e) =>
                {
                    ((CheckBox)dialog.Controls.Find("HideMainWindow", true)[0]).Checked = true;
                    dialog.Controls.Find("SipDomain", true)[0].Text = "pbx.after";
                    ((Button)dialog.Controls.Find(button, true)[0]).PerformClick();
                };
                return dialog.ShowDialog();
            }
        }
    }
}
