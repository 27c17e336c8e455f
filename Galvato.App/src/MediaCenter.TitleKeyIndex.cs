using Galvato.Core;
using System.Windows.Controls;

namespace Galvato.App;

public partial class MediaCenter : UserControl
{
    /// <summary>
    /// Next[i] holds the index of the next title sharing Source[i]'s id.
    /// </summary>
    private sealed partial record TitleKeyIndex;
}
