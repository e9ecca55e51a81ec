using Xamarin.Forms;

namespace RCLiPoLog
{
    /// <summary>
    /// An Entry whose keyboard 'done' key ends editing and raises Completed, as Entry does.
    /// </summary>
    public class DoneEntry : Entry
    {
    }
}
