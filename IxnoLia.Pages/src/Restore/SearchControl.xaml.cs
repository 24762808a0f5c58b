/*
 * Code-behind for a search box that creates its own SearchViewModel as DataContext and starts a
 * search when Return is released. It can also focus the text box each time the box becomes
 * visible. The view model reference and the visibility handler are both set up on Loaded, so
 * Return does nothing before the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using IxnoLia.Pages.Restore.ViewModel;

namespace IxnoLia.Pages.Restore
{
    /// <summary>
    /// Interaction logic for SearchControl.xaml
    /// </summary>
    public partial class SearchControl : UserControl
    {
        #region Dependency properties
        /// <summary>
        /// Defaults to false, so the control takes focus on becoming visible only when this is set
        /// explicitly.
        /// </summary>
        public static readonly DependencyProperty TakeFocusWhenVisibleProperty =
            DependencyProperty.Register("TakeFocusWhenVisible", typeof (bool),
                                        typeof (SearchControl), new UIPropertyMetadata(false));

        public bool TakeFocusWhenVisible
        {
            get
            {
                return (bool)GetValue(TakeFocusWhenVisibleProperty);
            }
            set
            {
                SetValue(TakeFocusWhenVisibleProperty, value);
            }
        }

        #endregion 

        public SearchControl()
        {
            InitializeComponent();
            DataContext = new SearchViewModel();
            Loaded += SearchControl_Loaded;
        }

        private void SearchControl_Loaded(object sender, RoutedEventArgs e)
        {
            // If the DataContext was replaced by something other than a SearchViewModel,
            // _viewModel becomes null and Return is ignored.
            _viewModel = this.DataContext as SearchViewModel;
            txtSearchPattern.IsVisibleChanged += TxtSearchPatternOnIsVisibleChanged;
        }

        private void TxtSearchPatternOnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // if set take focus when visible is true and the 'IsVisible' to true, set focus on text box 
            if (TakeFocusWhenVisible)
            {
                // NewValue holds the boxed new IsVisible value; focus is set only on the change to
                // visible.
                var isvisible = (bool) dependencyPropertyChangedEventArgs.NewValue;
                if (isvisible)
                    SetFocusOnTextBox();
            }
        }

        /// <summary>
        /// Reacts to key release, not key press; an empty string is passed as the command
        /// parameter.
        /// </summary>
        private void txtSearchPattern_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (_viewModel != null)
                    _viewModel.StartSearchCommand.Execute(string.Empty);    // Start to search when press enter key.
            }
        }

        /// <summary>
        /// Method to set focus on search text box on pressing ctrl+F.
        /// </summary>
        public void SetFocusOnTextBox()
        {
            txtSearchPattern.Focus();
            // Moves the caret to after the existing text, so typing appends rather than starting
            // at the beginning.
            txtSearchPattern.SelectionStart = txtSearchPattern.Text.Length;
        }

        #region Private fields

        private SearchViewModel _viewModel;

        #endregion
    }
}
