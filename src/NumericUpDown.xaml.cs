/*
 * Keeps a text box and the NumericScroll bar in step: typed text becomes a whole non-negative
 * number, is clamped to the bar's range and is written back to both. While a mouse button is held
 * on the bar, text changes pass through unprocessed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EasyScreenRectCapture
{
	/// <summary>
	/// NumericUpDown.xaml の相互作用ロジック
	/// </summary>
	public partial class NumericUpDown : UserControl
	{
		/// <summary>
		/// Set while the handlers write Text themselves, so the TextChanged raised by that write
		/// returns at once instead of re-entering.
		/// </summary>
		private bool editingText = false;

		private bool canEditText = true;

		private Regex regex = new Regex("[^0-9]", RegexOptions.Compiled);

		public NumericUpDown()
		{
			InitializeComponent();
		}

		private void NumericTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			editingText = true;

			NumericTextBox.Select(NumericTextBox.Text.Length, 0);
			editingText = false;
		}

		private void NumericTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (editingText)
			{
				return;
			}
			else
			{
				editingText = true;
			}

			if (!canEditText)
			{
				editingText = false;
				return;
			}

			TextBox tb = (TextBox)sender;
			string newText = tb.Text;
			double newValue;
			// For example, "-5" parses and becomes 5, while "12a" fails and has its non-digits
			// stripped, giving 12.
			if (Double.TryParse(newText, out newValue))
			{
				// 大きな数値や小数値は対象外
				newValue = Math.Abs(Math.Truncate(newValue));
			}
			else
			{
				// 数値以外の文字がある場合は変換を試みる
				newText = regex.Replace(tb.Text, "");
				// Text with no digits at all resets the box to 0.
				if (string.IsNullOrWhiteSpace(newText))
				{
					// 変換結果が null or 空文字の場合は入力をキャンセルする
					NumericScroll.Value = 0;
					tb.Text = "0";
					tb.Select(tb.Text.Length, 0);

					editingText = false;
					return;
				}

				// 変換文字列を数値に変換できる（多桁の数値は対象外とする）
				newValue = int.Parse(newText);
			}

			// Out-of-range values are replaced by the nearest bound, shown with no decimals.
			if (newValue < NumericScroll.Minimum)
			{
				NumericScroll.Value = NumericScroll.Minimum;
				tb.Text = NumericScroll.Minimum.ToString("F0");
				tb.Select(tb.Text.Length, 0);
			}
			else if (newValue > NumericScroll.Maximum)
			{
				NumericScroll.Value = NumericScroll.Maximum;
				tb.Text = NumericScroll.Maximum.ToString("F0");
				tb.Select(tb.Text.Length, 0);
			}
			else
			{
				NumericScroll.Value = newValue;
				tb.Text = newValue.ToString("F0");
				tb.Select(tb.Text.Length, 0);
			}

			editingText = false;
		}

		private void NumericScroll_MouseDown(object sender, MouseButtonEventArgs e)
		{
			canEditText = false;
		}

		private void NumericScroll_MouseUp(object sender, MouseButtonEventArgs e)
		{
			canEditText = true;
		}
	}
}
