using Avalonia.Controls;

namespace EvidenceStamper.App.Views;

public partial class PdfEditView : UserControl
{
}
