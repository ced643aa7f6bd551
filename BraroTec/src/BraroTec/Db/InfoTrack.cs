/*
 * Shows a mark's summary text from its view model as a single label on a tabbed page. Show and the
 * Show and Refresh commands fill it, and there is nothing to save.
 */
using LanraVia.Db;
using LanraVia.Localization;
using Xamarin.Forms;

namespace BraroTec.Db
{
    public class InfoTrack : StackLayout, ITabbedPageControl
    {
        /// <summary>
        /// Must be set before Show, which reads its Viewmodel and Mark.
        /// </summary>
        public IMarkEx Markex { get; set; }
        private Label lblSummary;

        public InfoTrack()
        {
            this.lblSummary = new Label { Style = Styles.QvmTextLabelStyleAccent, Text = "-" };
            this.Children.Add(this.lblSummary);
        }

        public void InitView()
        {
        }
        public void Show()
        {
            // A null summary keeps the previous text, initially "-".
            string summary = this.Markex.Viewmodel.GetSummary(this.Markex.Mark);
            if (summary != null)
            {
                this.lblSummary.Text = summary;
            }
        }
        /// <summary>
        /// Nothing here is editable, so saving always succeeds.
        /// </summary>
        public bool Save()
        {
            return true;
        }
        /// <summary>
        /// Show and Refresh are handled; any other command returns false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            if (cmd == eTabbedPageCommand.Show || cmd == eTabbedPageCommand.Refresh)
            {
                this.Show();
                return true;
            }
            return false;
        }
        public void Help()
        {
        }
    }
}
