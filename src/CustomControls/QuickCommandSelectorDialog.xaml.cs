/*
 * Lets the user pick a quick command from a list loaded for one visibility level. The constructor
 * starts loading account-level commands while the list and the Execute button are disabled. The
 * radio buttons reload the list for another visibility, and the filter box narrows what is shown.
 * Selecting an entry enables Execute, which closes the dialog with DialogResult true and the
 * choice in SelectedOption. Each load records the visibility it requested, so a slower, older
 * response cannot overwrite a newer list.
 */
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using WellaVik.Clients;
using WellaVik.Enums;
using WellaVik.Managers;
using WellaVik.Options;
using WellaVik.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WellaVik.CustomControls
{
    /// <summary>
    /// Display text for one list entry. Creator, Description and UseSelectedCode already carry
    /// their label prefixes, so the filter also matches against those labels.
    /// </summary>
    public class QuickCommandDialogOption
    {
        public string Name { get; set; }
        public string Slug { get; set; }
        public string Creator { get; set; }
        public string Description { get; set; }
        public string UseSelectedCode { get; set; }
    }

    /// <summary>
    /// Interaction logic for QuickCommandSelectorDialog.xaml
    /// </summary>
    public partial class QuickCommandSelectorDialog : DialogWindow
    {

        public ObservableCollection<QuickCommandDialogOption> Options { get; set; }
        public QuickCommandDialogOption SelectedOption { get; private set; }
        /// <summary>
        /// Visibility of the most recent load request, checked after the await to discard stale
        /// results.
        /// </summary>
        private VisibilityType loadingVisibility;

        public QuickCommandSelectorDialog()
        {
            InitializeComponent();
            OptionsListBox.IsEnabled = false;
            ExecuteButton.IsEnabled = false;
            _ = LoadOptionsAsync(VisibilityType.Account);
        }

        private async Task LoadOptionsAsync(VisibilityType visibility)
        {

            // The list is emptied at once so that entries from the previous visibility cannot be
            // seen or picked while loading.
            Options = new ObservableCollection<QuickCommandDialogOption>();
            OptionsListBox.ItemsSource = Options;

            SelectedOption = null;
            ExecuteButton.IsEnabled = false;
            OptionsListBox.IsEnabled = false;

            _ = ExtensionOptionsService.Instance.GetOptions();

            loadingVisibility = visibility;
            var qcs = await CodeBuddyClient.Instance.ListQuickCommandsByVisibilityAsync(visibility, "IDE");

            // A later load for another visibility owns the list; this older answer is dropped.
            if (loadingVisibility != visibility) return;

            // A missing creator or description shows a placeholder, and a null UseSelectedCode
            // counts as No.
            var options = qcs.Select(qc => new QuickCommandDialogOption()
            {
                Name = qc.Name,
                Slug = qc.Slug,
                Creator = $"Created by: {(string.IsNullOrEmpty(qc.Creator) ? "-Not provided-" : qc.Creator)}",
                Description = $"Description: {(string.IsNullOrEmpty(qc.Description) ? "-Not provided-" : qc.Description)}",
                UseSelectedCode = $"Uses selected code: {(qc.UseSelectedCode ?? false ? "Yes" : "No")}"
            });

            Options = new ObservableCollection<QuickCommandDialogOption>(options);
            OptionsListBox.ItemsSource = Options;
            OptionsListBox.IsEnabled = true;
        }

        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filtering always starts from the full Options list and matches case-sensitively on
            // any field. Empty filter text matches every entry.
            var filteredOptions = Options.Where(o =>
                o.Slug.Contains(FilterTextBox.Text) ||
                o.Name.Contains(FilterTextBox.Text) ||
                o.Creator.Contains(FilterTextBox.Text) ||
                o.Description.Contains(FilterTextBox.Text) ||
                o.UseSelectedCode.Contains(FilterTextBox.Text)
            ).ToList();

            OptionsListBox.ItemsSource = filteredOptions;
        }

        private void OptionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as when the item source is replaced, leaves SelectedOption and the
            // button as they are.
            if (OptionsListBox.SelectedItem != null)
            {
                SelectedOption = (QuickCommandDialogOption)OptionsListBox.SelectedItem;
                ExecuteButton.IsEnabled = true;
            }
        }

        private void QuickCommandsType_Checked(object sender, RoutedEventArgs e)
        {
            // This handler can run before the named controls are assigned, so it waits until both
            // exist.
            if (OptionsListBox != null && ExecuteButton != null)
            {
                // The radio button's caption, lower-cased, is parsed into a VisibilityType. A
                // caption that does not parse gives null and leaves the list unchanged.
                var visibility = (sender as RadioButton).Content.ToString().ToLower().ParseFromString<VisibilityType>();
                if (visibility != null)
                {
                    _ = LoadOptionsAsync(visibility.Value);
                }
            }
        }

        private void ExecuteButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult true tells the caller of ShowDialog that SelectedOption holds the
            // choice.
            DialogResult = true;
            Close();
        }
    }
}
