using System.Drawing;
using System.Windows.Forms;

namespace ObbeRo
{
    public class GARNOTIAForm : Form
    {
        /// <summary>
        /// Every GARNOTIA window shares the app icon and opens centred on the screen.
        /// </summary>
        public GARNOTIAForm()
        {
            this.Icon = ObbeRo.Properties.Resources.garnotia_app_icon;
            this.StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
