using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvidenceStamper.Core.Models;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels;

public sealed partial class PdfEditViewModel : ObservableObject
{
	/// <summary>
	/// Recomputes the sidebar's three-way text-layer mark from the two caches
	/// (see <see cref="TextLayerInspector"/>): pages that have text are
	/// predicted — per output page, since those settings can change what the
	/// prediction sees — so the UI shows "needs OCR" directly instead of only
	/// erroring at save time. Best-effort: a failure leaves the marks as they are.
	/// </summary>
	private async System.Threading.Tasks.Task RefreshTextLayerMarksAsync(
		PdfEditDocument document,
		PdfEditDocumentTabViewModel tab,
		System.Threading.CancellationTokenSource cts)
	{
		try
		{
			var pages = document.Pages;
			// The texts come back in the same order as the requested pages, which is why texts[i]
			// lines up with pages[i].
			var texts = await _textCache.GetManyAsync(
				pages.Select(p => (p.SourcePdfPath, p.SourcePageIndex)).ToList(),
				cts.Token).ConfigureAwait(true);
			// The token is checked after each await so a newer refresh or a closed document
			// doesn't overwrite the marks with stale results.
			if (cts.IsCancellationRequested)
			{
				return;
			}
			// A page counts as having text if its source page has a text layer or it carries added
			// text, so added text alone is enough to trigger a prediction.
			var hasText = pages.Select((p, i) => texts[i].HasText || p.Texts.Any()).ToArray();
			// Page number and page count go into the key only when page numbering is on; otherwise
			// both are 0, so reordering or adding pages doesn't invalidate the predictions of
			// unnumbered pages.
			var keys = pages.Select((p, i) => new TextLayerPredictionKey(
				p,
				document.PageNumbers == null ? 0 : i + 1,
				document.PageNumbers == null ? 0 : pages.Count,
				document.PageNumbers,
				document.Compression)).ToArray();
			// Only pages that have text and have no cached prediction are predicted. Pages without
			// text are marked None anyway, so predicting them would be wasted work.
			var needed = Enumerable.Range(0, pages.Count)
				.Where(i => hasText[i] && !_textLayerPredictions.ContainsKey(keys[i]))
				.ToList();
			if (needed.Count > 0)
			{
				// The inspector is read into a local on this thread before Task.Run, so the
				// background work never touches the property.
				var inspector = TextLayerInspector;
				var predicted = await Task.Run(() => PdfEditSaveService.PredictRasterizedPagesAsync(
					document, needed, inspector, cts.Token)).ConfigureAwait(true);
				if (cts.IsCancellationRequested)
				{
					return;
				}
				// When the cache grows past its cap it is emptied wholesale rather than trimmed,
				// and the results just computed are then written back, so the marks below still
				// find them.
				if (_textLayerPredictions.Count > MaxTextLayerPredictions)
				{
					_textLayerPredictions.Clear();
				}
				for (var i = 0; i < needed.Count; i++)
				{
					_textLayerPredictions[keys[needed[i]]] = predicted[i];
				}
			}
			// Page view-models are matched by Id, not by position, and a page that has no
			// view-model is skipped.
			var pageVmById = tab.Pages.ToDictionary(p => p.Id);
			for (var i = 0; i < pages.Count; i++)
			{
				if (pageVmById.TryGetValue(pages[i].Id, out var vm))
				{
					// Has text + predicted image-only -> exactly the save
					// service's "needs OCR" precondition.
					vm.TextLayerMark = !hasText[i]
						? PdfTextLayerMark.None
						: _textLayerPredictions.TryGetValue(keys[i], out var predictedImageOnly) && predictedImageOnly
							? PdfTextLayerMark.RemovedOnSave
							: PdfTextLayerMark.Present;
				}
			}
		}
		catch (OperationCanceledException)
		{
			// Cancelled by a newer refresh or document close.
		}
		catch (Exception)
		{
			// Best-effort UI hint; the save-time gate still applies.
		}
		finally
		{
			// The field is cleared only if it still holds this refresh's source; a newer refresh
			// may already have replaced it. This refresh's source is always disposed.
			if (ReferenceEquals(_textLayerCts, cts))
			{
				_textLayerCts = null;
			}
			cts.Dispose();
		}
	}
}
