/*
 * Holds the restore search text and raises OnSearchStateChangedEvent with it: starting needs
 * non-empty text, while stopping clears the text first, so listeners receive an empty string.
 */
using System;
using System.Windows.Input;
using IxnoLia.UI.Controls.Explorer.ViewModel;

namespace IxnoLia.Pages.Restore.ViewModel
{
	public class SearchViewModel : ViewModelBase
	{
		private string _searchText;
		private ICommand _startSearchCommand;
		private ICommand _stopSearchCommand;

		public event Action<string> OnSearchStateChangedEvent;

		public string SearchText
		{
			get { return _searchText; }
			set
			{
				_searchText = value;
				OnPropertyChanged("SearchText");
			}
		}

		#region Commands

		public ICommand StartSearchCommand
		{
			get
			{
				if (_startSearchCommand == null)
				{
					// Each command is created on first access and reused afterwards.
					_startSearchCommand = new RelayCommand(param =>
					{
						if (string.IsNullOrEmpty(SearchText) == false)
						{
							RaiseSearchStateChangedEvent();
						}
					});
				}

				return _startSearchCommand;
			}
		}

		public ICommand StopSearchCommand
		{
			get
			{
				if (_stopSearchCommand == null)
				{
					_stopSearchCommand = new RelayCommand(param =>
					{
						SearchText = string.Empty;
						RaiseSearchStateChangedEvent();
					});
				}

				return _stopSearchCommand;
			}
		}

		#endregion Commands

		public void RaiseSearchStateChangedEvent()
		{
			if (OnSearchStateChangedEvent != null)
			{
				OnSearchStateChangedEvent(SearchText);
			}
		}
	}
}
