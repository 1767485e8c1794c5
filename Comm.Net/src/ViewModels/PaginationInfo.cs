/*
 * Holds bindable paging state, a current page number starting at 1 and whether next and previous
 * navigation are allowed, with each setter notifying only when the value changes.
 */
using ReactiveUI;

namespace Comm.Net.ViewModels
{
	public class PaginationInfo : ReactiveObject
	{
		private int _currentPageNumber = 1;

		public int CurrentPageNumber
		{
			get => _currentPageNumber;
			set => this.RaiseAndSetIfChanged(ref _currentPageNumber, value);
		}

		private bool _canGoNext;

		public bool CanGoNext
		{
			get => _canGoNext;
			set => this.RaiseAndSetIfChanged(ref _canGoNext, value);
		}

		private bool _canGoBack;

		public bool CanGoBack
		{
			get => _canGoBack;
			set => this.RaiseAndSetIfChanged(ref _canGoBack, value);
		}
	}
}
