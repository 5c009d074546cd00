/*
 * Declares a private delegate type on the partial form class that takes a control, a property name
 * and a value, and returns nothing.
 */
namespace RenneBex
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Drawing.Text;
    using System.Windows.Forms;

    public partial class DataFeedForm : Form
    {
        /// <summary>
        /// Because it is private and nested, only code inside DataFeedForm can name this delegate
        /// type.
        /// </summary>
        private delegate void SetControlPropertyThreadSafeDelegate(Control control, string propertyName, object propertyValue);
    }
}
