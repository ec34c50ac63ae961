/*
 * Edits a 32-bit set of enabled-function flags, with one checkbox per flag group. The constructor
 * stores the incoming flags. init then builds the checkboxes, tags each with its mask, pre-checks
 * it from those flags, lays them out in a grid and sets up the toggle-all button. OK rebuilds
 * EnabledFunctions from the checkbox states and closes. Cancel closes and leaves the field as init
 * left it. Every check change re-evaluates the toggle-all button's label and action.
 */
using PRM9_mobile.Objects;
using QUANETIX.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace QUANETIX.Dialogs
{
	/// <summary>
	/// Interaction logic for EnableDialog.xaml
	/// </summary>
	public partial class EnableDialog : Window
	{
		/// <summary>
		/// The caller reads this after the dialog closes. It also sets each checkbox's initial
		/// state, so it must be assigned before init runs.
		/// </summary>
		public UInt32 EnabledFunctions;
		List<CheckBox> checkBoxes = new List<CheckBox>();

		/// <summary>
		/// IsChecked is set before the Checked/Unchecked handlers are attached, so the initial
		/// state does not call setCheckAll while the list is still being built. A box starts
		/// checked if any bit of its mask is set.
		/// </summary>
		void addButton(string name, UInt32 mask)
		{
			CheckBox checkBox = new CheckBox();

			checkBox.Content = name;
			checkBox.Margin = new Thickness(5);

			checkBox.Tag = mask;
			checkBoxes.Add(checkBox);
			enableButtons.Children.Add(checkBox);

			checkBox.IsChecked = (EnabledFunctions & mask) != 0;
			checkBox.Checked += (sender, e) =>
			{
				setCheckAll();
			};
			checkBox.Unchecked += (sender, e) =>
			{
				setCheckAll();
			};
		}

		void init()
		{
			// Sanitize bits to shield old storage from new disabling function
			EnabledFunctions &= ~(PRM9Config.ENABLED_FUNCTION_SERVICE_GAIN | PRM9Config.ENABLED_FUNCTION_SERVICE_DEADBAND);

			addButton(App.ResString("TypeOfSignal"), PRM9Config.ENABLED_FUNCTION_TYPE_OF_SIGNAL);
			addButton(App.ResString("Parameter_INVPOL"), PRM9Config.ENABLED_FUNCTION_POLARITY);
			addButton(App.ResString("Parameter_INVSETP"), PRM9Config.ENABLED_FUNCTION_RANGE);
			addButton(App.ResString("SwitchingOffTheOutputAfterInputError"), PRM9Config.ENABLED_FUNCTION_ERROR_OUTPUT);
			addButton(App.ResString("Treshold"), PRM9Config.ENABLED_FUNCTION_THRESHOLD);
			addButton(App.ResString("Linearization"), PRM9Config.ENABLED_FUNCTION_NLT);
			addButton(App.ResString("Positive_gain"), PRM9Config.ENABLED_FUNCTION_POSITIVE_GAIN);
			addButton(App.ResString("Negative_gain"), PRM9Config.ENABLED_FUNCTION_NEGATIVE_GAIN);
			addButton(App.ResString("Positive_deadband"), PRM9Config.ENABLED_FUNCTION_POSITIVE_DEADBAND);
			addButton(App.ResString("Negative_deadband"), PRM9Config.ENABLED_FUNCTION_NEGATIVE_DEADBAND);

			addButton(App.ResString("EnablePIDPosition"), PRM9Config.ENABLED_FUNCTION_PID_POS);
			addButton(App.ResString("PIDPositionI"), PRM9Config.ENABLED_FUNCTION_PID_POS_I);
			addButton(App.ResString("PIDPositionD"), PRM9Config.ENABLED_FUNCTION_PID_POS_D);
			addButton(App.ResString("PIDPositionP"), PRM9Config.ENABLED_FUNCTION_PID_POS_P);

			addButton(App.ResString("EnablePIDCurrent"), PRM9Config.ENABLED_FUNCTION_PID_CURR);
			addButton(App.ResString("PIDCurrentCoilAI"), PRM9Config.ENABLED_FUNCTION_PID_CURRA_I);
			addButton(App.ResString("PIDCurrentCoilAD"), PRM9Config.ENABLED_FUNCTION_PID_CURRA_D);
			addButton(App.ResString("PIDCurrentCoilAP"), PRM9Config.ENABLED_FUNCTION_PID_CURRA_P);
			addButton(App.ResString("PIDCurrentCoilBI"), PRM9Config.ENABLED_FUNCTION_PID_CURRB_I);
			addButton(App.ResString("PIDCurrentCoilBD"), PRM9Config.ENABLED_FUNCTION_PID_CURRB_D);
			addButton(App.ResString("PIDCurrentCoilBP"), PRM9Config.ENABLED_FUNCTION_PID_CURRB_P);

			// This mask holds two bits, so both share one checkbox and one checked state.
			addButton(App.ResString("LimitCurrentCoil"), PRM9Config.ENABLED_FUNCTION_CURRENT_A | PRM9Config.ENABLED_FUNCTION_CURRENT_B);
			addButton(App.ResString("Dithering"), PRM9Config.ENABLED_FUNCTION_DITHERING);

			// The column count is half the square root of the box count, at least 1. The row count
			// is the box count divided by the column count, rounded up. With 23 boxes, sqrt gives
			// 4.79, which halved and truncated gives n = 2, and m = (23 + 1) / 2 = 12.
			int n = Math.Max((int)(Math.Sqrt(checkBoxes.Count) *0.5), 1);
			int m = (checkBoxes.Count + n - 1) / n;

			for (int col = 0; col < n; col++)
			{
				ColumnDefinition columnDefinition = new ColumnDefinition();
				columnDefinition.Width = new GridLength(1, GridUnitType.Star);
				enableButtons.ColumnDefinitions.Add(columnDefinition);
			}
			for (int row = 0; row < m; row++)
			{
				RowDefinition rowDefinition = new RowDefinition();
				enableButtons.RowDefinitions.Add(rowDefinition);
			}

			// Boxes fill column by column: with m = 12, index 11 lands at row 11, column 0, and
			// index 12 at row 0, column 1.
			for (int i = 0; i < checkBoxes.Count; i++)
			{
				int row = i % m;
				int col = i / m;

				Grid.SetRow(checkBoxes[i], row);
				Grid.SetColumn(checkBoxes[i], col);
			}

			setCheckAll();
		}

		public EnableDialog(UInt32 enabledFlags)
		{
			InitializeComponent();
			EnabledFunctions = enabledFlags;
			init();
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			EnabledFunctions = UInt32.MaxValue;
			foreach(var c in checkBoxes)
			{
				// Starts from all bits set and passes each box's mask to SetBit with its checked
				// state. An indeterminate (null) box counts as unchecked here.
				EnabledFunctions = EnabledFunctions.SetBit((UInt32)c.Tag, c.IsChecked == true);
			}
			CML.AppLog.Write("EnabledFunctions = " + EnabledFunctions.ToString("X"));
			Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Only an explicit false counts as unchecked, so a null state still shows DisableAll. The
		/// button's Tag stores the value the next click applies: false when all boxes are checked,
		/// true otherwise.
		/// </summary>
		void setCheckAll()
		{
			bool isAllChecked = true;

			foreach(var c in checkBoxes)
			{
				if (c.IsChecked == false)
				{
					isAllChecked = false;
					break;
				}
			}
			if (isAllChecked)
			{
				btnCheckAll.Content = App.ResString("DisableAll");
				btnCheckAll.Tag = false;
			}
			else
			{
				btnCheckAll.Content = App.ResString("EnableAll");
				btnCheckAll.Tag = true;
			}
		}
		private void btnCheckAll_Click(object sender, RoutedEventArgs e)
		{
			// Each assignment fires Checked or Unchecked, which calls setCheckAll, so the button
			// flips its label and Tag by the end of the loop.
			bool isAllChecked = (bool)btnCheckAll.Tag;

			foreach (var c in checkBoxes)
			{
				c.IsChecked = isAllChecked;
			}
		}
	}
}
