/*
 * Finds likely rectangle edges inside a screen region and keeps the program's settings. For edges,
 * it copies the region out of the captured screen bitmap and counts, for each column and row, how
 * many pixels differ from the neighbouring line. The strongest line per side becomes `candidate`,
 * and a sorted list of strong lines per side is kept for arrow-key jumps and snapping.
 * MakeCandidateXY must fill these shared static lists before JumpToPopularPixel or
 * GetNearestPopular read them. For settings, one shared ConfigStrage object is read from and
 * written to an indented JSON file in the app folder, and ValidateParameter must run after
 * LoadParameter so that a missing or unreadable file still leaves a complete, repaired object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace EasyScreenRectCapture
{
	public class CandidateService
	{
		/// <summary>
		/// Left, top, right and bottom of the detected rectangle, in the same DIP space as
		/// MakeCandidateXY's x1..y2; each call to MakeCandidateXY overwrites it.
		/// </summary>
		public static (double x, double y, double xx, double yy) candidate = (0.0, 0.0, 0.0, 0.0);

		/// <summary>
		/// Each list ends up in ascending order, because JumpPrev/JumpNext use BinarySearch on it;
		/// Left and Up get the region start put in front, Right and Down get the region end
		/// appended.
		/// </summary>
		public static List<double> LeftPopular = new List<double>();

		public static List<double> RightPopular = new List<double>();

		public static List<double> UpPopular = new List<double>();

		public static List<double> DownPopular = new List<double>();

		/// <summary>
		/// A pixel counts as changed when its blue, green or red differs from its neighbour by at
		/// least this much, so with 6 a difference of 0..5 is treated as the same colour.
		/// </summary>
		public static int minJudgeValue = 6;

		public static void ClearCandidate()
		{
			candidate = (0.0, 0.0, 0.0, 0.0);
			LeftPopular.Clear();
			RightPopular.Clear();
			UpPopular.Clear();
			DownPopular.Clear();
		}

		/// <summary>
		/// Returns the raw bytes of a width x height block of ImageService.screenBitmap starting at
		/// dot (x, y); in Format32bppArgb memory each pixel is 4 bytes ordered blue, green, red,
		/// alpha, which is why callers read offsets 0..2 as B, G, R.
		/// </summary>
		private static void MakeDotsArray(int x, int y, int width, int height, out byte[] dotsArray)
		{
			Bitmap bitmap = new Bitmap(width, height);
			BitmapData bitmapData;
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.DrawImage(ImageService.screenBitmap, new Rectangle(0, 0, width, height), new Rectangle(x, y, width, height), GraphicsUnit.Pixel);
			}
			// Locking as Format32bppArgb fixes the 4-byte pixel layout that the offsets in
			// MakeCandidateXY depend on.
			bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
			dotsArray = new byte[bitmap.Width * bitmap.Height * 4];
			Marshal.Copy(bitmapData.Scan0, dotsArray, 0, dotsArray.Length);
			bitmap.UnlockBits(bitmapData);
			bitmap.Dispose();
		}

		/// <summary>
		/// Scores every column of the left half from the left, every column of the right half from
		/// the right, and likewise the top and bottom halves of the rows; the lines with most
		/// changed pixels fill the four popular lists and the best of each sets one side of
		/// `candidate`. Returns false if any side found no changed line, though all four sides are
		/// still filled.
		/// </summary>
		public static bool MakeCandidateXY(double x1, double y1, double x2, double y2, bool ignoreCandidate, Rectangle dotRectangle)
		{
			int dotX;
			int dotY;
			int dotWidth;
			int dotHeight;
			int stride;
			// An all-zero dotRectangle means none was given, so the DIP corners are turned into
			// dots; popular positions are still built from x1 and y1 either way, so a given
			// dotRectangle must cover the same area.
			if (!(dotRectangle.X != 0 || dotRectangle.Y != 0 || dotRectangle.Width != 0 || dotRectangle.Height != 0))
			{
				dotX = PixelService.DIPToDot(x1, Axis.X);
				dotY = PixelService.DIPToDot(y1, Axis.Y);
				dotWidth = PixelService.DIPToDot(x2 - x1, Axis.X);
				dotHeight = PixelService.DIPToDot(y2 - y1, Axis.Y);
				stride = dotWidth * 4;
			}
			else
			{
				dotX = dotRectangle.X;
				dotY = dotRectangle.Y;
				dotWidth = dotRectangle.Width;
				dotHeight = dotRectangle.Height;
				stride = dotWidth * 4;
			}
			// Number of lines kept per side, growing with width: dotWidth 300 gives 4 + 150/15 =
			// 14, dotWidth 20 gives 4 + 10/15 = 4. The same count is used for the row passes.
			int keepCount = 4 + dotWidth / 2 / 15;
			bool result = true;
			MakeDotsArray(dotX, dotY, dotWidth, dotHeight, out var dotsArray);
			int[,] prevColumn = new int[dotHeight, 3];
			int[,] column = new int[dotHeight, 3];
			int[,] prevRow = new int[dotWidth, 3];
			int[,] row = new int[dotWidth, 3];
			for (int y = 0; y < dotHeight; y++)
			{
				// Each row is stride = width*4 bytes (32bpp). This assumes the bitmap's own stride
				// is width*4, which holds for Format32bppArgb because every row is already 4-byte
				// aligned.
				int offset = y * stride;
				// Column 0 seeds the comparison, so the scan starts by comparing column 1 against
				// it.
				prevColumn[y, 0] = dotsArray[offset];
				prevColumn[y, 1] = dotsArray[offset + 1];
				prevColumn[y, 2] = dotsArray[offset + 2];
			}
			Dictionary<int, int> changeCounts = new Dictionary<int, int>();
			// Key x scores the change between column x-1 and column x; dotWidth 10 scores columns
			// 1 to 4 only.
			for (int x = 1; x < dotWidth / 2; x++)
			{
				int changedCount = 0;
				for (int y = 0; y < dotHeight; y++)
				{
					int offset = y * stride + x * 4;
					column[y, 0] = dotsArray[offset];
					column[y, 1] = dotsArray[offset + 1];
					column[y, 2] = dotsArray[offset + 2];
					int diffB = Math.Abs(column[y, 0] - prevColumn[y, 0]);
					int diffG = Math.Abs(column[y, 1] - prevColumn[y, 1]);
					int diffR = Math.Abs(column[y, 2] - prevColumn[y, 2]);
					if (diffB >= minJudgeValue || diffG >= minJudgeValue || diffR >= minJudgeValue)
					{
						changedCount++;
					}
				}
				changeCounts[x] = changedCount;
				// The old buffer becomes the reference and a fresh one is allocated; without the
				// new array both names would share one buffer and every difference would become
				// zero.
				prevColumn = column;
				column = new int[dotHeight, 3];
			}
			LeftPopular.Clear();
			// Columns are ranked by how many rows changed against the column before them. The
			// best-scoring one becomes the candidate edge, and up to keepCount non-zero ones are
			// kept for jumping.
			foreach (KeyValuePair<int, int> entry in (from pair in changeCounts
			orderby pair.Value descending
			select pair).Take(keepCount))
			{
				// Lines with no changed pixel are dropped, so a uniform area adds no stops even if
				// fewer than keepCount remain.
				if (entry.Value > 0)
				{
					LeftPopular.Add(x1 + PixelService.DotToDIP(entry.Key, Axis.X));
				}
			}
			if (LeftPopular.Count > 0)
			{
				// Element 0 is still in count order here, so it is the strongest column; only
				// after it is read is the list sorted by position and x1 put first as the
				// left-most stop.
				candidate.x = LeftPopular[0];
				LeftPopular.Sort();
				LeftPopular.Insert(0, x1);
			}
			else
			{
				// With no changed column the side stays at the region edge and the list holds just
				// that edge, so jumps on this side cannot move.
				candidate.x = x1;
				LeftPopular.Add(x1);
				result = false;
			}
			for (int y = 0; y < dotHeight; y++)
			{
				// Seeds with the last column, so the right pass works inwards from dotWidth - 1.
				int offset = y * stride + (dotWidth - 1) * 4;
				prevColumn[y, 0] = dotsArray[offset];
				prevColumn[y, 1] = dotsArray[offset + 1];
				prevColumn[y, 2] = dotsArray[offset + 2];
			}
			changeCounts = new Dictionary<int, int>();
			// The right half is scanned from the right edge inwards. Each column is compared with
			// its right neighbour, and only columns down to dotWidth / 2 are checked, so the two
			// halves never overlap.
			for (int x = dotWidth - 2; x >= dotWidth / 2; x--)
			{
				int changedCount = 0;
				for (int y = 0; y < dotHeight; y++)
				{
					int offset = y * stride + x * 4;
					column[y, 0] = dotsArray[offset];
					column[y, 1] = dotsArray[offset + 1];
					column[y, 2] = dotsArray[offset + 2];
					int diffB = Math.Abs(column[y, 0] - prevColumn[y, 0]);
					int diffG = Math.Abs(column[y, 1] - prevColumn[y, 1]);
					int diffR = Math.Abs(column[y, 2] - prevColumn[y, 2]);
					if (diffB >= minJudgeValue || diffG >= minJudgeValue || diffR >= minJudgeValue)
					{
						changedCount++;
					}
				}
				changeCounts[x] = changedCount;
				prevColumn = column;
				column = new int[dotHeight, 3];
			}
			RightPopular.Clear();
			foreach (KeyValuePair<int, int> entry in (from pair in changeCounts
			orderby pair.Value descending
			select pair).Take(keepCount))
			{
				if (entry.Value > 0)
				{
					// Column x differs from its right neighbour; 1.0 is added after the DIP
					// conversion so the stored right edge sits one DIP past the start of column x.
					RightPopular.Add(x1 + PixelService.DotToDIP(entry.Key, Axis.X) + 1.0);
				}
			}
			if (RightPopular.Count > 0)
			{
				// Same pick-then-sort order as the left side; x2 is appended so the last stop is
				// the region's right edge.
				candidate.xx = RightPopular[0];
				RightPopular.Sort();
				RightPopular.Add(x2);
			}
			else
			{
				candidate.xx = x2;
				RightPopular.Add(x2);
				result = false;
			}
			for (int x = 0; x < dotWidth; x++)
			{
				int offset = x * 4;
				// Row 0 seeds the top pass, which compares each row with the row above it across
				// the full width.
				prevRow[x, 0] = dotsArray[offset];
				prevRow[x, 1] = dotsArray[offset + 1];
				prevRow[x, 2] = dotsArray[offset + 2];
			}
			changeCounts = new Dictionary<int, int>();
			// Rows 1 to dotHeight/2 - 1 are scored; dotHeight 10 scores rows 1 to 4.
			for (int y = 1; y < dotHeight / 2; y++)
			{
				int changedCount = 0;
				for (int x = 0; x < dotWidth; x++)
				{
					int offset = y * stride + x * 4;
					row[x, 0] = dotsArray[offset];
					row[x, 1] = dotsArray[offset + 1];
					row[x, 2] = dotsArray[offset + 2];
					int diffB = Math.Abs(row[x, 0] - prevRow[x, 0]);
					int diffG = Math.Abs(row[x, 1] - prevRow[x, 1]);
					int diffR = Math.Abs(row[x, 2] - prevRow[x, 2]);
					if (diffB >= minJudgeValue || diffG >= minJudgeValue || diffR >= minJudgeValue)
					{
						changedCount++;
					}
				}
				changeCounts[y] = changedCount;
				prevRow = row;
				row = new int[dotWidth, 3];
			}
			UpPopular.Clear();
			foreach (KeyValuePair<int, int> entry in (from pair in changeCounts
			orderby pair.Value descending
			select pair).Take(keepCount))
			{
				if (entry.Value > 0)
				{
					UpPopular.Add(y1 + PixelService.DotToDIP(entry.Key, Axis.Y));
				}
			}
			if (UpPopular.Count > 0)
			{
				// Strongest row becomes the top edge before sorting; y1 then becomes the first
				// stop.
				candidate.y = UpPopular[0];
				UpPopular.Sort();
				UpPopular.Insert(0, y1);
			}
			else
			{
				candidate.y = y1;
				UpPopular.Add(y1);
				result = false;
			}
			for (int x = 0; x < dotWidth; x++)
			{
				// Seeds with the last row, so the bottom pass works upwards from dotHeight - 1.
				int offset = (dotHeight - 1) * stride + x * 4;
				prevRow[x, 0] = dotsArray[offset];
				prevRow[x, 1] = dotsArray[offset + 1];
				prevRow[x, 2] = dotsArray[offset + 2];
			}
			changeCounts = new Dictionary<int, int>();
			for (int y = dotHeight - 2; y >= dotHeight / 2; y--)
			{
				int changedCount = 0;
				for (int x = 0; x < dotWidth; x++)
				{
					int offset = y * stride + x * 4;
					row[x, 0] = dotsArray[offset];
					row[x, 1] = dotsArray[offset + 1];
					row[x, 2] = dotsArray[offset + 2];
					int diffB = Math.Abs(row[x, 0] - prevRow[x, 0]);
					int diffG = Math.Abs(row[x, 1] - prevRow[x, 1]);
					int diffR = Math.Abs(row[x, 2] - prevRow[x, 2]);
					if (diffB >= minJudgeValue || diffG >= minJudgeValue || diffR >= minJudgeValue)
					{
						changedCount++;
					}
				}
				changeCounts[y] = changedCount;
				prevRow = row;
				row = new int[dotWidth, 3];
			}
			DownPopular.Clear();
			foreach (KeyValuePair<int, int> entry in (from pair in changeCounts
			orderby pair.Value descending
			select pair).Take(keepCount))
			{
				if (entry.Value > 0)
				{
					// As on the right side, 1.0 DIP is added after conversion to place the edge
					// below row y.
					DownPopular.Add(y1 + PixelService.DotToDIP(entry.Key, Axis.Y) + 1.0);
				}
			}
			if (DownPopular.Count > 0)
			{
				candidate.yy = DownPopular[0];
				DownPopular.Sort();
				DownPopular.Add(y2);
			}
			else
			{
				candidate.yy = y2;
				DownPopular.Add(y2);
				result = false;
			}
			// If the detected width or height is at or below the view's minimum, the whole
			// candidate falls back to the input rectangle; the return value is not changed by
			// this.
			if (Math.Abs(candidate.x - candidate.xx) <= ViewService.minRectWidthPixel || Math.Abs(candidate.y - candidate.yy) <= ViewService.minRectHeightPixel)
			{
				candidate = (x1, y1, x2, y2);
			}
			// The popular lists stay filled here; only the candidate is reset.
			if (ignoreCandidate)
			{
				candidate = (x1, y1, x2, y2);
			}
			return result;
		}

		/// <summary>
		/// Moves one side of the rectangle (start = left/top, end = right/bottom) to the previous
		/// or next stop in that side's list; Left/Up step back, Right/Down step forward. A move
		/// that would make the rectangle narrower or shorter than the view's minimum is undone,
		/// while moves that enlarge it are not checked. A key that does not match the side's axis
		/// returns the points unchanged.
		/// </summary>
		public static (double, double, double, double) JumpToPopularPixel(Point start, Point end, SquareSide sSide, Key key)
		{
			if (key == Key.Left)
			{
				if (sSide == SquareSide.Left)
				{
					start.X = JumpPrev(LeftPopular, start.X);
				}
				else if (sSide == SquareSide.Right)
				{
					double prev = end.X;
					end.X = JumpPrev(RightPopular, end.X);
					// Example: start.X 100, end.X 130, minimum 40; jumping to 120 leaves 20, below
					// 40, so end.X goes back to 130.
					if (end.X - start.X < ViewService.minRectWidthPixel)
					{
						end.X = prev;
					}
				}
			}
			else if (key == Key.Right)
			{
				if (sSide == SquareSide.Left)
				{
					double prev = start.X;
					start.X = JumpNext(LeftPopular, start.X);
					if (end.X - start.X < ViewService.minRectWidthPixel)
					{
						start.X = prev;
					}
				}
				else if (sSide == SquareSide.Right)
				{
					end.X = JumpNext(RightPopular, end.X);
				}
			}
			else if (key == Key.Up)
			{
				if (sSide == SquareSide.Up)
				{
					start.Y = JumpPrev(UpPopular, start.Y);
				}
				else if (sSide == SquareSide.Down)
				{
					double prev = end.Y;
					end.Y = JumpPrev(DownPopular, end.Y);
					if (end.Y - start.Y < ViewService.minRectHeightPixel)
					{
						end.Y = prev;
					}
				}
			}
			else if (key == Key.Down)
			{
				if (sSide == SquareSide.Up)
				{
					double prev = start.Y;
					start.Y = JumpNext(UpPopular, start.Y);
					if (end.Y - start.Y < ViewService.minRectHeightPixel)
					{
						start.Y = prev;
					}
				}
				else if (sSide == SquareSide.Down)
				{
					end.Y = JumpNext(DownPopular, end.Y);
				}
			}
			return (start.X, start.Y, end.X, end.Y);
		}

		private static double JumpPrev(List<double> popular, double currentValue)
		{
			// BinarySearch returns the index on an exact hit, otherwise the bitwise complement of
			// the next larger element's index, which is negative. The lists filled by
			// MakeCandidateXY always hold at least one value.
			int index = popular.BinarySearch(currentValue);
			if (index >= 1)
			{
				return popular[index - 1];
			}
			if (index == 0)
			{
				return currentValue;
			}
			// No stop lies below the current value, so the side stays put.
			if (popular[0] >= currentValue)
			{
				return currentValue;
			}
			// Example: [10, 25, 40] with current 30 gives ~2 = -3, and the largest value below 30
			// is 25; with current 25 the exact hit at index 1 returns 10.
			return popular.Last(v => v < currentValue);
		}

		private static double JumpNext(List<double> popular, double currentValue)
		{
			int index = popular.BinarySearch(currentValue);
			// An exact hit on the last stop cannot move further, so the value is kept.
			if (index == popular.Count - 1)
			{
				return currentValue;
			}
			if (index >= 0)
			{
				return popular[index + 1];
			}
			if (popular[popular.Count - 1] <= currentValue)
			{
				return currentValue;
			}
			// Example: [10, 25, 40] with current 30 returns 40; with current 40 the hit at index 2
			// is the last, so 40 is kept.
			return popular.First(v => v > currentValue);
		}

		/// <summary>
		/// Returns the smallest stop within ViewService.toleranceSpan of currentValue, not the
		/// closest one: with [97, 101], current 100 and tolerance 5 it returns 97. Returns -1.0
		/// when no stop is in range or the side is not one of the four.
		/// </summary>
		public static double GetNearestPopular(double currentValue, SquareSide sSide)
		{
			List<double> list;
			switch (sSide)
			{
			case SquareSide.Left:
				list = LeftPopular;
				break;
			case SquareSide.Right:
				list = RightPopular;
				break;
			case SquareSide.Up:
				list = UpPopular;
				break;
			case SquareSide.Down:
				list = DownPopular;
				break;
			default:
				return -1.0;
			}
			double smallest = double.MaxValue;
			foreach (double item in list)
			{
				if (Math.Abs(item - currentValue) <= ViewService.toleranceSpan && item < smallest)
				{
					smallest = item;
				}
			}
			if (smallest < double.MaxValue)
			{
				return smallest;
			}
			return -1.0;
		}
	}
	public class ConfigService
	{
		/// <summary>
		/// The one shared settings object; null until LoadParameter succeeds or ValidateParameter
		/// builds the defaults.
		/// </summary>
		public static ConfigStrage cStrage;

		public static Size windowMinimum = new Size(400.0, 300.0);

		/// <summary>
		/// ValidateParameter resets any stored DelayTime not in this list to delayTimeDefault,
		/// which is itself in the list.
		/// </summary>
		public static List<int> DelayTimes = new List<int>
		{
			0,
			200,
			400,
			600,
			800,
			1000,
			2000,
			3000,
			4000,
			5000,
			6000,
			7000
		};

		/// <summary>
		/// MaskPercent values outside this list are reset to maskPercentDefault by
		/// ValidateParameter.
		/// </summary>
		public static List<int> MaskPercents = new List<int> { 10, 20, 30, 40, 50, 60, 70 };

		public const int delayTimeDefault = 200;

		public const int maskPercentDefault = 40;

		public const bool minimizeWindowDefault = true;

		public const bool copyToClipboardDefault = false;

		public const bool captureMouseCursorDefault = false;

		/// <summary>
		/// Inclusive bounds for JpegQuality; anything outside becomes jpegQualityDefault.
		/// </summary>
		public static (int, int) JpegQualityLimit = (0, 100);

		public const int jpegQualityDefault = 90;

		public const bool tiffNoCompressDefault = false;

		public const string extensionDefault = ".png";

		public static string foldernameDefault = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

		public static int foldernameMaxCount = 200;

		public static string filenameDefDefault = "画像[nnn;1..]";

		public static int filenameDefMaxCount = 200;

		/// <summary>
		/// Keys are lower case with a leading dot, and lookup uses the default case-sensitive
		/// comparer, so an extension such as ".PNG" or ".jpeg" is not found and ValidateParameter
		/// replaces it with extensionDefault.
		/// </summary>
		public static Dictionary<string, SaveFormat> Extension_SaveFormat = new Dictionary<string, SaveFormat>
		{
			{
				".bmp",
				SaveFormat.Bmp
			},
			{
				".png",
				SaveFormat.Png
			},
			{
				".jpg",
				SaveFormat.Jpeg
			},
			{
				".tiff",
				SaveFormat.Tiff
			},
			{
				".gif",
				SaveFormat.Gif
			}
		};

		public static Dictionary<SaveFormat, ImageFormat> SaveFormat_ImageFormat = new Dictionary<SaveFormat, ImageFormat>
		{
			{
				SaveFormat.Bmp,
				ImageFormat.Bmp
			},
			{
				SaveFormat.Png,
				ImageFormat.Png
			},
			{
				SaveFormat.Jpeg,
				ImageFormat.Jpeg
			},
			{
				SaveFormat.Tiff,
				ImageFormat.Tiff
			},
			{
				SaveFormat.Gif,
				ImageFormat.Gif
			}
		};

		/// <summary>
		/// Overwrites the settings file with indented UTF-8 JSON of cStrage; the writers are
		/// created before the try, so an error while opening the file is not caught here, only
		/// errors during serialization.
		/// </summary>
		public static void SaveParameter()
		{
			using StreamWriter streamWriter = new StreamWriter(Path.Combine(Setting.AppFolder, Setting.InfFileName), append: false, Encoding.UTF8);
			using JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter);
			try
			{
				JsonSerializer jsonSerializer = new JsonSerializer();
				jsonSerializer.Formatting = Formatting.Indented;
				jsonSerializer.Serialize(jsonWriter, cStrage);
				jsonWriter.Flush();
				jsonWriter.Close();
			}
			catch (Exception ex)
			{
				CustomMsgBox.Show(Application.Current.MainWindow, "設定ファイルの保存に失敗しました。\n\n" + ex.Message, "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.None);
			}
		}

		/// <summary>
		/// Leaves cStrage as it was when the file is missing or fails to parse; the parse error is
		/// shown in a message box.
		/// </summary>
		public static void LoadParameter()
		{
			if (File.Exists(Path.Combine(Setting.AppFolder, Setting.InfFileName)))
			{
				using FileStream stream = new FileStream(Path.Combine(Setting.AppFolder, Setting.InfFileName), FileMode.Open);
				using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
				using JsonTextReader jtr = new JsonTextReader(reader);
				try
				{
					cStrage = new JsonSerializer().Deserialize<ConfigStrage>(jtr);
				}
				catch (Exception ex)
				{
					CustomMsgBox.Show(Application.Current.MainWindow, "設定ファイルの読み込みに失敗しました。\n\n" + ex.Message, "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.None);
				}
			}
		}

		public static void ValidateParameter()
		{
			if (cStrage == null)
			{
				// A missing object is replaced by a full set of defaults and the method returns,
				// so none of the checks below run on it and TransformWindowPos keeps its (0, 0)
				// default.
				cStrage = new ConfigStrage
				{
					MainWindowRect = (0.0, 0.0, Application.Current.MainWindow.MinWidth, Application.Current.MainWindow.MinHeight),
					UsageWindowRect = (0.0, 0.0, windowMinimum.Width, windowMinimum.Height),
					DelayTime = delayTimeDefault,
					MaskPercent = maskPercentDefault,
					MinimizeWindowChecked = minimizeWindowDefault,
					CopyToClipboardChecked = copyToClipboardDefault,
					CaptureMouseCursorChecked = captureMouseCursorDefault,
					JpegQuality = jpegQualityDefault,
					TiffNoCompress = tiffNoCompressDefault,
					Foldernames = new List<string> { foldernameDefault },
					FoldernameSelectedItem = foldernameDefault,
					FilenameDefs = new List<string> { filenameDefDefault },
					FilenameDefSelectedItem = filenameDefDefault,
					Extension = extensionDefault
				};
				return;
			}
			cStrage.MainWindowRect = ValidateWindowRectangle(cStrage.MainWindowRect, new Size(Application.Current.MainWindow.MinWidth, Application.Current.MainWindow.MinHeight));
			cStrage.UsageWindowRect = ValidateWindowRectangle(cStrage.UsageWindowRect, windowMinimum);
			// The transform window keeps only a position, so only its position is checked.
			cStrage.TransformWindowPos = ValidateWindowPos(cStrage.TransformWindowPos);
			if (!DelayTimes.Contains(cStrage.DelayTime))
			{
				cStrage.DelayTime = delayTimeDefault;
			}
			if (!MaskPercents.Contains(cStrage.MaskPercent))
			{
				cStrage.MaskPercent = maskPercentDefault;
			}
			if (cStrage.JpegQuality < JpegQualityLimit.Item1 || cStrage.JpegQuality > JpegQualityLimit.Item2)
			{
				cStrage.JpegQuality = jpegQualityDefault;
			}
			// The flag is cleared while the folder list is rewritten and set again afterwards, and
			// the same is done around the file-name list below.
			Setting.comboEventEnable = false;
			if (cStrage.Foldernames == null || cStrage.Foldernames.Count == 0)
			{
				cStrage.Foldernames = new List<string> { foldernameDefault };
				cStrage.FoldernameSelectedItem = string.Copy(foldernameDefault);
			}
			else
			{
				// Walking backwards lets RemoveAt drop blank entries without skipping the element
				// that moves into the removed slot.
				for (int i = cStrage.Foldernames.Count - 1; i >= 0; i--)
				{
					cStrage.Foldernames[i] = cStrage.Foldernames[i].Trim();
					if (cStrage.Foldernames[i] == "")
					{
						cStrage.Foldernames.RemoveAt(i);
					}
				}
				// Distinct keeps the first occurrence and the original order; the comparison is
				// case-sensitive, so names differing only in case both stay.
				cStrage.Foldernames = cStrage.Foldernames.Distinct().ToList();
				if (cStrage.Foldernames.Count == 0)
				{
					cStrage.Foldernames = new List<string> { foldernameDefault };
					cStrage.FoldernameSelectedItem = string.Copy(foldernameDefault);
				}
				else if (string.IsNullOrWhiteSpace(cStrage.FoldernameSelectedItem))
				{
					cStrage.FoldernameSelectedItem = cStrage.Foldernames[0];
				}
				else
				{
					cStrage.FoldernameSelectedItem = cStrage.FoldernameSelectedItem.Trim();
					// The selected folder is made element 0: [A, B, C] with C selected becomes [C,
					// A, B], and a selection D not in the list gives [D, A, B, C].
					int selectedIndex = cStrage.Foldernames.IndexOf(cStrage.FoldernameSelectedItem);
					if (selectedIndex < 0)
					{
						cStrage.Foldernames.Insert(0, string.Copy(cStrage.FoldernameSelectedItem));
					}
					else if (selectedIndex != 0)
					{
						cStrage.Foldernames.Remove(cStrage.FoldernameSelectedItem);
						cStrage.Foldernames.Insert(0, string.Copy(cStrage.FoldernameSelectedItem));
					}
				}
			}
			Setting.comboEventEnable = true;
			Setting.comboEventEnable = false;
			if (cStrage.FilenameDefs == null || cStrage.FilenameDefs.Count == 0)
			{
				cStrage.FilenameDefs = new List<string> { filenameDefDefault };
				cStrage.FilenameDefSelectedItem = string.Copy(filenameDefDefault);
			}
			else
			{
				for (int i = cStrage.FilenameDefs.Count - 1; i >= 0; i--)
				{
					// Only leading spaces are removed here, so file-name definitions keep trailing
					// spaces, unlike folders.
					cStrage.FilenameDefs[i] = cStrage.FilenameDefs[i].TrimStart();
					if (cStrage.FilenameDefs[i] == "")
					{
						cStrage.FilenameDefs.RemoveAt(i);
						continue;
					}
					// The 256-character cap is applied before Distinct, so two definitions sharing
					// their first 256 characters merge into one.
					if (cStrage.FilenameDefs[i].Length > 256)
					{
						cStrage.FilenameDefs[i] = cStrage.FilenameDefs[i].Substring(0, 256);
					}
				}
				cStrage.FilenameDefs = cStrage.FilenameDefs.Distinct().ToList();
				if (cStrage.FilenameDefs.Count == 0)
				{
					cStrage.FilenameDefs = new List<string> { filenameDefDefault };
					cStrage.FilenameDefSelectedItem = string.Copy(filenameDefDefault);
				}
				else if (string.IsNullOrWhiteSpace(cStrage.FilenameDefSelectedItem))
				{
					cStrage.FilenameDefSelectedItem = cStrage.FilenameDefs[0];
				}
				else
				{
					// The selection gets the same TrimStart and 256-character cap as the list, so
					// that IndexOf can match it against the cleaned list.
					cStrage.FilenameDefSelectedItem = cStrage.FilenameDefSelectedItem.TrimStart();
					if (cStrage.FilenameDefSelectedItem.Length > 256)
					{
						cStrage.FilenameDefSelectedItem = cStrage.FilenameDefSelectedItem.Substring(0, 256);
					}
					int selectedIndex = cStrage.FilenameDefs.IndexOf(cStrage.FilenameDefSelectedItem);
					if (selectedIndex < 0)
					{
						cStrage.FilenameDefs.Insert(0, string.Copy(cStrage.FilenameDefSelectedItem));
					}
					else if (selectedIndex != 0)
					{
						cStrage.FilenameDefs.Remove(cStrage.FilenameDefSelectedItem);
						cStrage.FilenameDefs.Insert(0, string.Copy(cStrage.FilenameDefSelectedItem));
					}
				}
			}
			Setting.comboEventEnable = true;
			// Runs last, so an empty or unknown extension always ends up as extensionDefault.
			if (string.IsNullOrWhiteSpace(cStrage.Extension) || !Extension_SaveFormat.ContainsKey(cStrage.Extension))
			{
				cStrage.Extension = extensionDefault;
			}
		}

		/// <summary>
		/// A left or top that is negative or more than 20 below the work area's size is reset to
		/// 2.0; with a 1920-wide work area, left 1910 exceeds 1900 and becomes 2.0. Width and
		/// height are only raised to the minimum and have no upper bound.
		/// </summary>
		public static (double, double, double, double) ValidateWindowRectangle((double, double, double, double) windowRect, Size minimum)
		{
			if (windowRect.Item1 < 0.0 || windowRect.Item1 > SystemParameters.WorkArea.Width - 20.0)
			{
				windowRect.Item1 = 2.0;
			}
			if (windowRect.Item2 < 0.0 || windowRect.Item2 > SystemParameters.WorkArea.Height - 20.0)
			{
				windowRect.Item2 = 2.0;
			}
			if (windowRect.Item3 < minimum.Width)
			{
				windowRect.Item3 = minimum.Width;
			}
			if (windowRect.Item4 < minimum.Height)
			{
				windowRect.Item4 = minimum.Height;
			}
			return windowRect;
		}

		/// <summary>
		/// Same position rule as ValidateWindowRectangle, for a window that stores no size.
		/// </summary>
		public static (double, double) ValidateWindowPos((double, double) windowPos)
		{
			if (windowPos.Item1 < 0.0 || windowPos.Item1 > SystemParameters.WorkArea.Width - 20.0)
			{
				windowPos.Item1 = 2.0;
			}
			if (windowPos.Item2 < 0.0 || windowPos.Item2 > SystemParameters.WorkArea.Height - 20.0)
			{
				windowPos.Item2 = 2.0;
			}
			return windowPos;
		}
	}
	/// <summary>
	/// The object serialized to the settings file; every property is written and read by
	/// Newtonsoft.Json.
	/// </summary>
	public class ConfigStrage
	{
		/// <summary>
		/// Tuple element names exist only at compile time, so in JSON these values appear as Item1
		/// to Item4.
		/// </summary>
		public (double left, double top, double width, double height) MainWindowRect { get; set; } = (0.0, 0.0, 0.0, 0.0);


		public (double, double, double, double) UsageWindowRect { get; set; } = (0.0, 0.0, 0.0, 0.0);


		public (double, double) TransformWindowPos { get; set; } = (0.0, 0.0);


		public int DelayTime { get; set; }

		public int MaskPercent { get; set; }

		public bool MinimizeWindowChecked { get; set; }

		public bool CopyToClipboardChecked { get; set; }

		public bool CaptureMouseCursorChecked { get; set; }

		public int JpegQuality { get; set; }

		public bool TiffNoCompress { get; set; }

		public List<string> Foldernames { get; set; }

		public string FoldernameSelectedItem { get; set; }

		public List<string> FilenameDefs { get; set; }

		public string FilenameDefSelectedItem { get; set; }

		public string Extension { get; set; }
	}
}
