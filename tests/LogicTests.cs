/*
 * Unit tests pin down the setup logic: progress arithmetic, exit-code flags, installer property
 * strings, folder checks, digest checks, and language lookup. Each test builds its own objects
 * except the language test. That test changes the shared SetupText.Current and restores it, which
 * is why the assembly attribute turns parallel runs off.
 */
using System;
using System.IO;
using System.Text;
using SolvaTec.Setup;
using Xunit;

// SetupText.Current is one static field: tests that set it must not run beside tests that read it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaTec.Setup.Tests {
    public class InstallProgressTests {
        /// <summary>
        /// Traced: kind 2 with 150 against the 600 total gives 150/600 = 25. The 60 recorded with
        /// third argument 0 leaves 25 after ActionData, while with 1 it reaches 210/600 = 35. A
        /// 1000 step must stop at 100, and fourth argument 1 ends execution and resets to 0.
        /// </summary>
        [Fact]
        public void ForwardRunCountsUpAndHoldsAtHundred() {
            var progress = new InstallProgress();
            progress.Record(0, 600, 0, 0);
            Assert.True(progress.Execution);
            progress.Record(2, 150, 0, 0);
            Assert.Equal(25, progress.Percent);
            progress.Record(1, 60, 0, 0);
            progress.ActionData();
            Assert.Equal(25, progress.Percent);
            progress.Record(1, 60, 1, 0);
            progress.ActionData();
            Assert.Equal(35, progress.Percent);
            progress.Record(2, 1000, 0, 0);
            Assert.Equal(100, progress.Percent);
            progress.Record(0, 100, 0, 1);
            Assert.False(progress.Execution);
            Assert.Equal(0, progress.Percent);
        }

        /// <summary>
        /// Third argument 1 is expected to start the 200 total at 100. A 50 step then drops to
        /// 150/200 = 75, the kind 3 record gives 87, and a 1000 step must stop at 0.
        /// </summary>
        [Fact]
        public void RollbackCountsDownAndHoldsAtZero() {
            var progress = new InstallProgress();
            progress.Record(0, 200, 1, 0);
            Assert.Equal(100, progress.Percent);
            progress.Record(2, 50, 0, 0);
            Assert.Equal(75, progress.Percent);
            progress.Record(3, 200, 0, 0);
            Assert.Equal(87, progress.Percent);
            progress.Record(2, 1000, 0, 0);
            Assert.Equal(0, progress.Percent);
        }
    }

    public class InstallResultTests {
        /// <summary>
        /// Only 0, 3010 and 1641 count as success, the last two also needing a restart; 1602 alone
        /// is flagged cancelled, and 1603 sets no flag.
        /// </summary>
        [Theory]
        [InlineData(0u, true, false, false)]
        [InlineData(3010u, true, true, false)]
        [InlineData(1641u, true, true, false)]
        [InlineData(1602u, false, false, true)]
        [InlineData(1603u, false, false, false)]
        public void ExitCodesMeanSuccessRestartOrCancel(uint code, bool success, bool restart, bool cancelled) {
            var result = new InstallResult { Code = code };
            Assert.Equal(success, result.Success);
            Assert.Equal(restart, result.RestartRequired);
            Assert.Equal(cancelled, result.Cancelled);
        }
    }

    public class InstallSafetyTests {
        [Fact]
        public void RemoveAndRepairPassFixedProperties() {
            Assert.Equal("REMOVE=ALL REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable AUTOLAUNCHAPP=\"\"", InstallSafety.Properties(InstallOperation.Remove, null));
            Assert.Equal("REINSTALL=ALL REINSTALLMODE=vomus REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable AUTOLAUNCHAPP=\"\"", InstallSafety.Properties(InstallOperation.Repair, null));
        }

        /// <summary>
        /// Each row breaks one folder rule: empty, an embedded quote, a line break, a relative
        /// path, and a network share path.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("C:\\Tools\\\"FXO")]
        [InlineData("C:\\Tools\nFXO")]
        [InlineData("Tools\\FXO")]
        [InlineData("\\\\server\\share\\FXO")]
        public void InstallRefusesUnsafeFolders(string directory) {
            Assert.Throws<ArgumentException>(() => InstallSafety.Properties(InstallOperation.Install, directory));
        }

        [Fact]
        public void InstallRefusesOverlongFolder() {
            // The folder is 3 + 218 = 221 characters long.
            Assert.Throws<ArgumentException>(() => InstallSafety.Properties(InstallOperation.Install, "C:\\" + new string('a', 218)));
        }

        [Fact]
        public void VerifyComparesDigestInEitherCase() {
            var data = Encoding.UTF8.GetBytes("payload");
            string hash = InstallSafety.Hash(new MemoryStream(data));
            // The digest must pass both as Hash returns it and in upper case, while a different
            // 64-character digest must throw.
            InstallSafety.Verify(new MemoryStream(data), hash);
            InstallSafety.Verify(new MemoryStream(data), hash.ToUpperInvariant());
            Assert.Throws<InvalidDataException>(() => InstallSafety.Verify(new MemoryStream(data), new string('0', 64)));
        }
    }

    public class SetupTextTests {
        [Theory]
        [InlineData("zh-Hans-HK", "zh")]
        [InlineData("zh_HK", "zh-TW")]
        [InlineData("zh-Hant", "zh-TW")]
        [InlineData("zh", "zh")]
        [InlineData("pt-BR", "pt")]
        [InlineData("nl-NL", "en")]
        public void ResolveMapsTagsToCodes(string tag, string code) {
            Assert.Equal(code, SetupText.Resolve(tag));
        }

        /// <summary>
        /// The finally block puts the saved language back for later tests. With "de", the second
        /// call expects the English argument back.
        /// </summary>
        [Fact]
        public void TGivesTheCurrentLanguageOrEnglish() {
            string saved = SetupText.Current;
            try {
                SetupText.Current = "ja";
                Assert.Equal("閉じる", SetupText.T("閉じる", "Close"));
                SetupText.Current = "en";
                Assert.Equal("Close", SetupText.T("閉じる", "Close"));
                SetupText.Current = "de";
                Assert.Equal("Schließen", SetupText.T("閉じる", "Close"));
                Assert.Equal("Setup could not start.", SetupText.T("セットアップを開始できませんでした。", "Setup could not start."));
            }
            finally { SetupText.Current = saved; }
        }
    }
}
