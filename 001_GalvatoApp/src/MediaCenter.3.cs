using Galvato.Core;
using System.Windows.Controls;

namespace Galvato.App;

public partial class MediaCenter : UserControl
{
    /// <summary>
    /// Next[i] holds the index of the next title sharing Source[i]'s id.
    /// </summary>
    private sealed record TitleKeyIndex(OnDemandTitle[] Source, Dictionary<string, int> First, int[] Next);
}
