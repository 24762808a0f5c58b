/*
 * Code-behind for a pager bound to a RestoreViewModel, taken from DataContext once the control has
 * loaded. Next, Prev, page-size and page-number links call into the view model; before Loaded, or
 * with another DataContext type, clicks do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using IxnoLia.Pages.Restore.ViewModel;

namespace IxnoLia.Pages.Restore
{
	public partial class PaginationControl
	{
		private RestoreViewModel _viewModel;

		public PaginationControl()
		{
			InitializeComponent();

			Loaded += PaginationControl_Loaded;
		}

		private void PaginationControl_Loaded(object sender, RoutedEventArgs e)
		{
			_viewModel = DataContext as RestoreViewModel;
		}

		private void hyperLinkNext_Click(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null)
			{
				_viewModel.OnNextPage();
			}
		}

		private void hyperLinkPrev_Click(object sender, RoutedEventArgs e)
		{
			if (_viewModel != null)
			{
				_viewModel.OnPrevPage();
			}
		}

		private void ChangePageSize(object sender, RoutedEventArgs e)
		{
			var hyperLink = sender as Hyperlink;
			if (hyperLink != null && _viewModel != null)
			{
				try
				{
					// The Tag holds the size, and the larger of it and ItemsPerPage is kept: a tag
					// of 10 with ItemsPerPage 25 gives 25. A non-numeric tag is ignored.
					_viewModel.PageSize = (uint)Math.Max(Convert.ToUInt32(hyperLink.Tag), _viewModel.ItemsPerPage);
					_viewModel.RefreshDataForPagination();
				}
				catch (FormatException)
				{
				}
			}
		}

		private void hyperLinkPage_Click(object sender, RoutedEventArgs e)
		{
			var hyperLink = sender as Hyperlink;
			if (hyperLink != null && _viewModel != null)
			{
				var pageIndex = _viewModel.CurrentPageIndex;
				// The index is set from the tag's position in the page list before moving, and is
				// restored in the catch if the move fails.
				_viewModel.CurrentPageIndex = itemsControlPaginationPages.Items.IndexOf(Convert.ToInt32(hyperLink.Tag));
				try
				{
					if (_viewModel != null) _viewModel.MoveToPage(Convert.ToInt32(hyperLink.Tag));
				}
				catch
				{
					// The clicked page was not loaded: the pager goes back to the page shown, and the error is reported as for Next and Prev.
					_viewModel.CurrentPageIndex = pageIndex;
					_viewModel.MoveToPage(_viewModel.Pages[pageIndex]);
					throw;
				}
			}
		}
	}
}
