/*
 * Turns a file-name definition into a concrete file name for saving a capture. Analyse rejects
 * empty input, a leading space and characters Windows forbids. It then calls GetUnit repeatedly to
 * split the definition into literal text and bracketed units such as [yyyy], [MM] or [nnn;1..99],
 * and appends each unit's value, taking every date and time field from one reading of the clock. A
 * serial unit is held as a '?' placeholder until the top level of the save folder has been
 * scanned, then replaced by the first number in its range whose name is free.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace EasyScreenRectCapture
{
    internal class DefineService
    {
        public static bool analysing = false;
        /// <summary>
        /// Analyse reads this only after the name has been built. When it no longer equals the
        /// definition being analysed, the folder scan is skipped and FalureRetry is returned.
        /// </summary>
        public static string latestFilenameDef = "";
        /// <summary>
        /// Matches control characters and &lt; &gt; : " / | ? *. The backslash is not in the class,
        /// because GetUnit uses it to escape brackets. Since '?' is rejected here, the only '?' in
        /// a built name is the serial placeholder.
        /// </summary>
        public static Regex regexNotForFilenameButYen = new Regex(@"[\x00-\x1f<>:""/\|\?\*]", RegexOptions.Compiled);
        /// <summary>
        /// Parses a serial unit's content: a run of n's giving the zero-padded width, then ';', a
        /// start, '..' and an optional end. For "nnn;1..50" the digit group is "nnn", start is "1"
        /// and end is "..50". For "nn;5.." the end group is just "..".
        /// </summary>
        public static Regex regexSerialNumber = new Regex(@"^(?<digit>n+);(?<start>[0-9]+)(?<end>\.\.[0-9]*)$", RegexOptions.Compiled);

        /// <summary>
        /// On success errIndex is -1 and filename holds a name without folder. On failure filename
        /// is empty and errIndex is the position in filenameDef where the problem was found, or 0
        /// for the retry, folder and serial-range failures.
        /// </summary>
        public static (AnalysisResult resultCode, int errIndex, string errorMessage, string filename/*保存用ファイル名*/) Analyse(string filenameDef, string foldername)
        {
            StringBuilder filename = new StringBuilder();
            int index = 0;
            DefinitionUnit defUnit;
            int nextIndex = 0;
            string unitAnalysisErrorMsg;
            bool isSerialNum = false;
            string digitFormat = "";
            int startNum = 0;
            int endNum = 0;

            if (filenameDef == "")
            {
                return (AnalysisResult.FalureOther, 0, "ファイル名定義がありません", "");
            }

            if (filenameDef.StartsWith(" "))
            {
                return (AnalysisResult.FalureOther, 0, "ファイル名の先頭は空白にできません", "");
            }

            // match.Index is the position of the first forbidden character, and it is reported as
            // errIndex.
            Match match = regexNotForFilenameButYen.Match(filenameDef);
            if (match.Success)
            {
                return (AnalysisResult.FalureOther, match.Index, "ファイル名に使用できない文字が使われています", "");
            }

            // The time is read once, so every date and time unit comes from the same moment.
            DateTime now = DateTime.Now;
            // Each pass consumes one unit. GetUnit returns the position just after that unit, or
            // the position to report when it returns no unit.
            while (index < filenameDef.Length)
            {
                (defUnit, nextIndex, unitAnalysisErrorMsg) = GetUnit(filenameDef, index);
                if (defUnit != null)
                {
                    if (defUnit.Type == UnitType.Text)
                    {
                        filename.Append(defUnit.Text);
                    }
                    else if (defUnit.Type == UnitType.Year)
                    {
                        // Digit is 4 only for [yyyy]. [yy] keeps the last two digits, so a year
                        // ending in 05 gives "05".
                        if (defUnit.Digit == 4)
                        {
                            filename.Append($"{now.Year:0000}");
                        }
                        else
                        {
                            filename.Append($"{now.Year % 100:00}");
                        }
                    }
                    else if (defUnit.Type == UnitType.Month)
                    {
                        // Digit 1 writes the value without padding and 2 pads it to two digits, so
                        // month 3 gives "3" for [M] and "03" for [MM]; the later fields follow the
                        // same rule.
                        if (defUnit.Digit == 1)
                        {
                            filename.Append(now.Month);
                        }
                        else
                        {
                            filename.Append($"{now.Month:00}");
                        }
                    }
                    else if (defUnit.Type == UnitType.Day)
                    {
                        if (defUnit.Digit == 1)
                        {
                            filename.Append(now.Day);
                        }
                        else
                        {
                            filename.Append($"{now.Day:00}");
                        }
                    }
                    else if (defUnit.Type == UnitType.Hour)
                    {
                        // [h] and [hh] use DateTime.Hour, so hours run from 0 to 23.
                        if (defUnit.Digit == 1)
                        {
                            filename.Append(now.Hour);
                        }
                        else
                        {
                            filename.Append($"{now.Hour:00}");
                        }
                    }
                    else if (defUnit.Type == UnitType.Minute)
                    {
                        if (defUnit.Digit == 1)
                        {
                            filename.Append(now.Minute);
                        }
                        else
                        {
                            filename.Append($"{now.Minute:00}");
                        }
                    }
                    else if (defUnit.Type == UnitType.Second)
                    {
                        if (defUnit.Digit == 1)
                        {
                            filename.Append(now.Second);
                        }
                        else
                        {
                            filename.Append($"{now.Second:00}");
                        }
                    }
                    else if (defUnit.Type == UnitType.SerialNum)
                    {
                        // Only one serial unit is allowed. A second one fails, with errIndex just
                        // past its ']'.
                        if (isSerialNum == false)
                        {
                            // The placeholder is replaced after the folder scan. "D" plus the n
                            // count pads with zeros, so D3 turns 7 into "007" and leaves 1234 as
                            // "1234".
                            filename.Append("?");
                            digitFormat = "D" + defUnit.Digit.ToString();
                            startNum = defUnit.StartNum;
                            endNum = defUnit.EndNum;
                            isSerialNum = true;
                        }
                        else
                        {
                            return (AnalysisResult.FalureOther, nextIndex, "連番は一度しか使えません", "");
                        }
                    }
                    index = nextIndex;
                }
                else
                {
                    return (AnalysisResult.FalureOther, nextIndex, unitAnalysisErrorMsg, "");
                }
            }

            // 完成したファイル名
            string filenameComplete = filename.ToString();
            if (filenameComplete == "")
            {
                return (AnalysisResult.FalureOther, nextIndex, "ファイル名が作成できません", "");
            }

            // Without a serial unit the folder is never read.
            if (isSerialNum == false)
            {
                return (AnalysisResult.Success, -1, "", filenameComplete);
            }

            //--ここから連番への対応

            if (latestFilenameDef != filenameDef)
            {
                // 処理途中で解析文字列が変更された
                return (AnalysisResult.FalureRetry, 0, "処理中断", "");
            }

            // Names are stored without extension, so an existing shot001.png or shot001.txt makes
            // number 1 taken for "shot[nnn;1..9]".
            List<string> filenames = new List<string>();
            string filenameSerialResult;
            try
            {
                // Any exception while listing, such as a missing or unreadable folder, ends in
                // FalureFolderAccess. Subfolders are not searched.
                foreach (var file in Directory.GetFiles(foldername, "*", SearchOption.TopDirectoryOnly))
                {
                    filenames.Add(Path.GetFileNameWithoutExtension(file));
                }
                // Windows file names ignore case, so the list is sorted, and BinarySearch below
                // searches it, with the same case-insensitive comparer.
                filenames.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return (AnalysisResult.FalureFolderAccess, 0, "保存フォルダーのファイルにアクセスできません", "");
            }

            if (filenames.Count == 0)
            {
                // 該当フォルダーにファイルが何もない場合は、存在チェックをせず最初の番号を使う
                filenameComplete = filenameComplete.Replace("?", startNum.ToString(digitFormat));
                return (AnalysisResult.Success, -1, "", filenameComplete);
            }

            // Numbers are tried from start to end inclusive, and the first free name wins: with
            // shot001 and shot002 present, "shot[nnn;1..5]" yields shot003.
            for (int n = startNum; n <= endNum; n++)
            {
                filenameSerialResult = filenameComplete.Replace("?", n.ToString(digitFormat));
                // BinarySearch returns a negative value when the name is absent, which means the
                // number is free.
                if (filenames.BinarySearch(filenameSerialResult, StringComparer.OrdinalIgnoreCase) < 0)
                {
                    return (AnalysisResult.Success, -1, "", filenameSerialResult);
                }
            }

            // Reached when every number in the range is already in use.
            return (AnalysisResult.FalureSerialNum, 0, "連番ファイル名が既に存在しています", "");
        }

        /// <summary>
        /// Reads one unit starting at pos. It returns the unit and the position where the next unit
        /// begins, or null, the position to report and a message. A unit is either a bracketed
        /// definition or a run of literal text up to the next unescaped '['.
        /// </summary>
        private static (DefinitionUnit, int, string) GetUnit(string defText, int pos)
        {
            var span = defText.AsSpan();
            int index = pos;

            var compChar = span.Slice(index, 1);
            ReadOnlySpan<char> charS;

            StringBuilder text = new StringBuilder();

            if (compChar[0] == '[')
            {
                // 定義単位の必要な情報は"[]"内にあるので、まずは"]"を探す
                int firstClosingBracket = span.Slice(index).IndexOf(']');
                if (firstClosingBracket < 0)
                {
                    return (null, index, "'['の対となる']'が存在しません");
                }
                // IndexOf counted from the start of the slice, so pos is added back to get an
                // index into the whole definition.
                firstClosingBracket += index;

                // The content runs to the first ']', so brackets do not nest: "[a[b]" gives "a[b",
                // which fails as an unknown definition.
                string definition = span.Slice(index + 1, firstClosingBracket - index - 1).ToString();
                if (definition.Length == 0)
                {
                    return (null, index, @"[]の内容がありません");
                }

                // Contents are compared exactly and case-sensitively, so M is month and m is
                // minute.
                if (definition == "yy")
                {
                    return (new DefinitionUnit(UnitType.Year, 2, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "yyyy")
                {
                    return (new DefinitionUnit(UnitType.Year, 4, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "M")
                {
                    return (new DefinitionUnit(UnitType.Month, 1, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "MM")
                {
                    return (new DefinitionUnit(UnitType.Month, 2, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "d")
                {
                    return (new DefinitionUnit(UnitType.Day, 1, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "dd")
                {
                    return (new DefinitionUnit(UnitType.Day, 2, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "h")
                {
                    return (new DefinitionUnit(UnitType.Hour, 1, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "hh")
                {
                    return (new DefinitionUnit(UnitType.Hour, 2, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "m")
                {
                    return (new DefinitionUnit(UnitType.Minute, 1, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "mm")
                {
                    return (new DefinitionUnit(UnitType.Minute, 2, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "s")
                {
                    return (new DefinitionUnit(UnitType.Second, 1, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition == "ss")
                {
                    return (new DefinitionUnit(UnitType.Second, 2, -1, -1, null), firstClosingBracket + 1, "");
                }
                else if (definition.StartsWith("n"))
                {
                    Match match = regexSerialNumber.Match(definition);
                    if (match.Success)
                    {
                        // d is the count of n's. Substring(2) drops the leading ".." from the end
                        // group.
                        int d = match.Groups["digit"].Value.Length;
                        string endValue = match.Groups["end"].Value.Substring(2);
                        // A start or end that does not fit in an int, such as one with more than
                        // ten digits, is rejected like a wrong range.
                        int e = int.MaxValue;
                        // An empty end leaves e at int.MaxValue. The start must be strictly below
                        // the end, so "n;5..5" is rejected.
                        if (int.TryParse(match.Groups["start"].Value, out int s) && (endValue == "" || int.TryParse(endValue, out e)) && s < e)
                        {
                            return (new DefinitionUnit(UnitType.SerialNum, d, s, e, null), firstClosingBracket + 1, "");
                        }
                        else
                        {
                            return (null, index, "連番の開始値または終了値が正しくありません");
                        }
                    }
                    else
                    {
                        return (null, index, "連番の定義が正しくありません");
                    }
                }
                else
                {
                    return (null, index, "[]内の定義が正しくありません");
                }
            }
            else
            {
                // Literal text: characters are collected until the end of the definition or an
                // unescaped '['.
                while (true)
                {
                    if (index >= span.Length)
                    {
                        if (text.Length > 0)
                        {
                            // The returned position is at least the definition's length, which
                            // ends the loop in Analyse.
                            return (new DefinitionUnit(UnitType.Text, -1, -1, -1, text.ToString()), pos + span.Length, "");
                        }
                        else
                        {
                            return (null, pos, "定義が正しくありません");
                        }
                    }

                    charS = span.Slice(index, 1);
                    // Only \[ and \] are escapes, and each puts a literal bracket into the name.
                    // Any other backslash pair is an error.
                    if (charS[0] == '\\')
                    {
                        if (index + 2 > span.Length)
                        {
                            return (null, index, @"\で終わることはできません");
                        }

                        string escapedString = span.Slice(index, 2).ToString();
                        if (escapedString == @"\[")
                        {
                            text.Append("[");
                            index += 2;
                            continue;
                        }
                        else if (escapedString == @"\]")
                        {
                            text.Append("]");
                            index += 2;
                            continue;
                        }
                        else
                        {
                            return (null, index, "\"" + span.Slice(index, 2).ToString() + "\"が正しくありません");
                        }
                    }
                    else if (charS[0] == '[')
                    {
                        if (text.Length > 0)
                        {
                            // The '[' is not consumed, so the next GetUnit call starts on it and
                            // takes the bracket branch.
                            return (new DefinitionUnit(UnitType.Text, -1, -1, -1, text.ToString()), index, "");
                        }
                        else
                        {
                            return (null, pos, "定義が正しくありません");
                        }
                    }
                    else if (charS[0] == ']')
                    {
                        // A literal ']' has to be written as \].
                        return (null, index, "']'が正しくありません");
                    }

                    text.Append(charS.ToString());
                    index++;
                }
            }
        }
    }

    /// <summary>
    /// One parsed unit of a definition. Digit is -1 for text. StartNum and EndNum are -1 except for
    /// serial units, and Text is null except for text units.
    /// </summary>
    public class DefinitionUnit
    {
        public UnitType Type;
        public int Digit;
        public int StartNum;
        public int EndNum;
        public string Text;
        
        public DefinitionUnit(UnitType type, int digit, int startNum, int endNum, string text)
        {
            this.Type = type;
            this.Digit = digit;
            this.StartNum = startNum;
            this.EndNum = endNum;
            this.Text = text;
        }
    }
}
