/*
 * Shows a modal one-line text prompt and returns the typed text, or null when cancelled. The
 * static Prompt helpers build the dialog, block on ShowDialog, then read the text box only when
 * DialogResult is true. An optional validator runs on every text change to enable the OK button,
 * and Return accepts only if it passes.
 */
using Galsatec.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galsatec.UI;

/// <summary>
/// Interaction logic for PromptDialog.xaml
/// </summary>
public partial class PromptDialog : Window
{
	public delegate bool IsValidValueCallback(string value);

	public static string Prompt(string title, string placeholder, string value, int maxAnswerLength)
	{
		var promptDialog = new PromptDialog(title, placeholder, value, maxAnswerLength);
		promptDialog.ShowDialog();

		// Anything other than true, such as Cancel or closing the window, yields null.
		return promptDialog.DialogResult == true
			? promptDialog.TextBoxInput.Text
			: null;
	}

	public static string Prompt(string title, string placeholder, string value, IsValidValueCallback validator)
	{
		var promptDialog = new PromptDialog(title, placeholder, value, validator: validator);
		promptDialog.ShowDialog();

		return promptDialog.DialogResult == true
			? promptDialog.TextBoxInput.Text
			: null;
	}

	public PromptDialog(string title, string placeholder, string value, int maxAnswerLength = int.MaxValue, IsValidValueCallback validator = null)
	{
		InitializeComponent();
		Title = title;

		PlaceHolderHelper.SetPlaceHolderText(TextBoxInput, placeholder);
		if (!string.IsNullOrWhiteSpace(value))
		{
			TextBoxInput.Text = value;
			// Selecting the prefilled text lets the first keystroke replace it.
			TextBoxInput.SelectAll();
		}
		TextBoxInput.MaxLength = maxAnswerLength;

		TextBoxInput.TextChanged += (object sender, TextChangedEventArgs args) =>
		{
			validateInput(validator);
		};

		TextBoxInput.KeyUp += (object sender, KeyEventArgs args) =>
		{
			if (args.Key == Key.Return && validateInput(validator))
			{
				Dismiss(true);
			}
		};

		// Runs once up front so the OK button matches the starting text before any edit.
		validateInput(validator);
	}

	private bool validateInput(IsValidValueCallback validator)
	{
		// Without a validator every answer, even an empty one, counts as valid.
		var answerIsValid = validator?.Invoke(TextBoxInput.Text) ?? true;
		ButtonOk.IsEnabled = answerIsValid;
		return answerIsValid;
	}

	private void ButtonCancel_Click(object sender, RoutedEventArgs e)
	{
		Dismiss(false);
	}

	private void ButtonOk_Click(object sender, RoutedEventArgs e)
	{
		Dismiss(true);
	}

	private void Dismiss(bool result)
	{
		DialogResult = result;
		Close();
	}
}
