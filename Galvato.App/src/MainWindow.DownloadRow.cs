/*
 * Wraps a MediaDownload for data binding and derives labels and enable flags from the item's state
 * plus a local busy flag and error text. SetBusy and Update change that state, then raise
 * PropertyChanged with a null name so bindings re-read every property.
 */
using Galvato.Core;

using System.ComponentModel;

namespace Galvato.App;
public sealed class DownloadRow(MediaDownload item) : INotifyPropertyChanged
	{
		public MediaDownload Item { get; private set; } = item;
		public string Name => Item.Name;
		public bool Busy { get; private set; }
		public string? ActionError { get; private set; }
		public bool IsDownloading => Item.State is DownloadState.Downloading;
		/// <summary>
		/// The `or` pattern groups the three states, so this is true only when not busy and the
		/// state is one of them.
		/// </summary>
		public bool CanControl => !Busy && Item.State is DownloadState.Downloading or DownloadState.Failed or DownloadState.Paused;
		public string QueueActionLabel => Loc.T(IsDownloading ? "Pausieren" : "Fortsetzen");
		public bool CanCancel => CanChange && !Busy;
		/// <summary>
		/// A pending action error replaces the progress or status text until SetBusy is called
		/// again.
		/// </summary>
		public string ProgressLabel => ActionError ?? (Item.State is DownloadState.Downloading ? Item.ProgressLabel : Item.Status);
		public string RemainingLabel => Item.State is DownloadState.Downloading && ActionError is null ? Loc.T(Item.RemainingLabel) : "";

		public void SetBusy(bool value, string? error = null) {
			Busy = value;
			ActionError = error;
			PropertyChanged?.Invoke(this, new(null));
		}
		public bool CanPlay => Item.State is DownloadState.Completed;
		public bool CanChange => Item.State is not DownloadState.Completed;
		/// <summary>
		/// Unlike QueueActionLabel, a Queued item also shows the pause label here.
		/// </summary>
		public string ActionLabel => Item.State is DownloadState.Queued or DownloadState.Downloading ? Loc.T("Pausieren") : Loc.T("Fortsetzen");
		public event PropertyChangedEventHandler? PropertyChanged;
		public void Update(MediaDownload value) {
			// If the incoming item is equal by ==, the notification is skipped.
			if (Item == value) return;
			Item = value;
			PropertyChanged?.Invoke(this, new(null));
		}
	}
