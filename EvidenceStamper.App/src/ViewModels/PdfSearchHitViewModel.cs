/*
 * Holds one search match on a PDF page: the page id and number, the match's first character
 * offset, the text split into before, hit and after, and the normalized rectangles covering it,
 * plus two observable flags for selection and focus.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using EvidenceStamper.Core.Services;

namespace EvidenceStamper.App.ViewModels
{
    public sealed partial class PdfSearchHitViewModel : ObservableObject
    {
        /// <summary>
        /// Starts true, so each new hit begins selected.
        /// </summary>
        [ObservableProperty]
        private bool isChecked = true;

        [ObservableProperty]
        private bool isFocused;

        public PdfSearchHitViewModel(Guid pageId, int pageNumber, int firstChar, string before, string hit, string after, IReadOnlyList<PdfRedactionGeometry.NormalizedRect> bands)
        {
            PageId = pageId;
            PageNumber = pageNumber;
            FirstChar = firstChar;
            Before = before;
            Hit = hit;
            After = after;
            Bands = bands;
        }

        public Guid PageId { get; }
        public int PageNumber { get; }
        public int FirstChar { get; }
        /// <summary>
        /// Built from the page number as given, e.g. 3 gives "p.3".
        /// </summary>
        public string PageLabel
        {
            get
            {
                return "p." + PageNumber;
            }
        }
        public string Before { get; }
        public string Hit { get; }
        public string After { get; }
        public IReadOnlyList<PdfRedactionGeometry.NormalizedRect> Bands { get; }
        /// <summary>
        /// Identifies a hit by page id plus first character offset, so two matches starting at the
        /// same offset on one page share a key.
        /// </summary>
        public (Guid, int) Key
        {
            get
            {
                return new (PageId, FirstChar);
            }
        }
    }

    public sealed record PdfSearchPageLink(int FirstPage, string Label, string Separator);
}
