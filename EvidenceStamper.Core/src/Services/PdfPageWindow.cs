namespace EvidenceStamper.Core.Services;

/// <summary>PDFの1ページ上の矩形範囲（ページ番号と左・下・右・上の座標）。</summary>
public readonly record struct PdfPageWindow(int PageIndex, double Left, double Bottom, double Right, double Top);
