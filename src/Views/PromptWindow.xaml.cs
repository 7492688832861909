using System.Collections.Generic;
using System.Windows;

namespace Elmevik.Views;

/// <summary>
/// Small dialog in the admin windows' style: a message alone, a text box prefilled with
/// <c>text</c>, or a list of <c>choices</c>.
/// </summary>
public partial class PromptWindow : Window
{
    public PromptWindow(string title, string message, string? text = null, IList<string>? choices = null)
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
        TvTitle.Text = title;
        TvMessage.Text = message;
        if (text != null)
        {
            TbInput.Text = text;
            TbInput.Visibility = Visibility.Visible;
        }
        if (choices != null)
        {
            LbChoices.ItemsSource = choices;
            LbChoices.Visibility = Visibility.Visible;
        }
        // A plain message only needs OK.
        if (text == null && choices == null) BtnCancel.Visibility = Visibility.Collapsed;
    }

    public string Text => TbInput.Text.Trim();

    /// <summary>Index into the choices; -1 when none was picked.</summary>
    public int Choice => LbChoices.SelectedIndex;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
