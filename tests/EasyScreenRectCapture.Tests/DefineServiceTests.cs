/*
 * Tests DefineService.Analyse against a new empty temporary folder for each test, created in the
 * constructor and deleted in Dispose. They cover serial number selection, unreadable folders, the
 * retry result, date and time fields, and the message and position reported for each invalid
 * definition.
 */
using System;
using System.IO;
using Xunit;

namespace EasyScreenRectCapture.Tests
{
    public class DefineServiceTests : IDisposable
    {
        /// <summary>
        /// A random name per test instance keeps files from leaking between tests.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DefineServiceTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the files created by Touch.
            Directory.Delete(folder, true);
        }

        // As MainWindow.ExecFilenameDef does: the definition is recorded as the latest one first.
        private static (AnalysisResult resultCode, int errIndex, string errorMessage, string filename) Analyse(string definition, string foldername)
        {
            // If this were left unset, Analyse would return FalureRetry, as
            // DefinitionChangedDuringAnalysisAsksForRetry shows.
            DefineService.latestFilenameDef = definition;
            return DefineService.Analyse(definition, foldername);
        }

        private void Touch(params string[] names)
        {
            foreach (var name in names)
            {
                // Only the file names matter, so the files are left empty.
                File.WriteAllText(Path.Combine(folder, name), "");
            }
        }

        [Fact]
        public void SerialTakesTheNextFreeNumberPaddedIgnoringExtensionsAndCase()
        {
            // Numbers 1, 2, 3 and 5 are taken regardless of extension or case, and other.txt
            // doesn't match, so the first free number is 4, padded to three digits as "cap004". A
            // successful analysis reports errIndex -1 and an empty message.
            Touch("cap001.png", "cap002.jpg", "CAP003.png", "cap005.bmp", "other.txt");

            var result = Analyse("cap[nnn;1..]", folder);

            Assert.Equal((AnalysisResult.Success, -1, "", "cap004"), result);
        }

        [Fact]
        public void SerialInAnEmptyFolderStartsAtTheStartNumber()
        {
            // No files exist, so the start value 7 is used and padded to two digits.
            Assert.Equal("shot07", Analyse("shot[nn;7..9]", folder).filename);
        }

        [Fact]
        public void SerialRangeFullyTakenFails()
        {
            // Every number from 1 to 3 is taken, so no name can be produced and the filename is
            // empty.
            Touch("s1.png", "s2.png", "s3.png");

            var result = Analyse("s[n;1..3]", folder);

            Assert.Equal(AnalysisResult.FalureSerialNum, result.resultCode);
            Assert.Equal("", result.filename);
        }

        [Fact]
        public void SerialInAFolderThatCannotBeReadFails()
        {
            // The subfolder doesn't exist, so the folder can't be listed.
            var result = Analyse("s[n;1..]", Path.Combine(folder, "missing"));

            Assert.Equal(AnalysisResult.FalureFolderAccess, result.resultCode);
        }

        [Fact]
        public void DefinitionChangedDuringAnalysisAsksForRetry()
        {
            DefineService.latestFilenameDef = "s[n;1..]x";

            var result = DefineService.Analyse("s[n;1..]", folder);

            Assert.Equal(AnalysisResult.FalureRetry, result.resultCode);
        }

        [Fact]
        public void DateAndTimeFieldsWithTextAndEscapes()
        {
            const string definition = @"\[[yyyy]-[MM]-[dd]\] [hh][mm][ss] [yy]_[M]_[d]_[h]_[m]_[s]";
            // [hh] gives a 24-hour hour, the single-letter fields are unpadded, and \[ and \]
            // produce literal brackets.
            static string Expected(DateTime t) =>
                $"[{t:yyyy}-{t:MM}-{t:dd}] {t:HH}{t:mm}{t:ss} {t.Year % 100:00}_{t.Month}_{t.Day}_{t.Hour}_{t.Minute}_{t.Second}";

            // Both bounding times are accepted, so the test still passes if the clock moves past a
            // second during Analyse.
            var before = DateTime.Now;
            var result = Analyse(definition, folder);
            var after = DateTime.Now;

            Assert.Equal(AnalysisResult.Success, result.resultCode);
            Assert.Equal(-1, result.errIndex);
            Assert.Contains(result.filename, new[] { Expected(before), Expected(after) });
        }

        /// <summary>
        /// errIndex is a zero-based position: '&lt;' in "ab&lt;c" is at 2, and the second serial
        /// field is reported at 16, the length of the definition. A start equal to the end, or an
        /// eleven-digit start, is rejected.
        /// </summary>
        [Theory]
        [InlineData("", 0, "ファイル名定義がありません")]
        [InlineData(" a", 0, "ファイル名の先頭は空白にできません")]
        [InlineData("ab<c", 2, "ファイル名に使用できない文字が使われています")]
        [InlineData("ab[yyyy", 2, "'['の対となる']'が存在しません")]
        [InlineData("ab[]", 2, "[]の内容がありません")]
        [InlineData("a[Y]", 1, "[]内の定義が正しくありません")]
        [InlineData("a[n1..]", 1, "連番の定義が正しくありません")]
        [InlineData("a[n;5..5]", 1, "連番の開始値または終了値が正しくありません")]
        [InlineData("a[n;99999999999..]", 1, "連番の開始値または終了値が正しくありません")]
        [InlineData("[n;1..]-[nn;1..]", 16, "連番は一度しか使えません")]
        [InlineData(@"a\x", 1, "\"\\x\"が正しくありません")]
        [InlineData(@"ab\", 2, @"\で終わることはできません")]
        [InlineData("a]b", 1, "']'が正しくありません")]
        public void InvalidDefinitionsReportMessageAndPosition(string definition, int errIndex, string message)
        {
            var result = Analyse(definition, folder);

            // Every failure here comes with an empty filename.
            Assert.Equal((AnalysisResult.FalureOther, errIndex, message, ""), result);
        }
    }
}
