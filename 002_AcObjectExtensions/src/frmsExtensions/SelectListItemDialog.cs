/*
 * Builds a form that lets the user pick one string from a list; only after closing with OK and a
 * selected entry does _StyleName hold that entry.
 */
namespace frmsExtensions
{
    using System.Collections.Generic;
    using System.Windows.Forms;

    /// <summary>Auswahlfenster: Titel, Meldung, Liste der Einträge, OK und Abbrechen. _StyleName hält den gewählten Eintrag.</summary>
    internal class SelectListItemDialog : Form
    {
        /// <summary>
        /// Stays empty when the dialog is cancelled or closed with nothing selected.
        /// </summary>
        internal string _StyleName = "";
        internal readonly ListBox _List = new ListBox();
        internal readonly Button _OK = new Button();

        internal SelectListItemDialog(string _Title, string _Message, List<string> _Items)
        {
            Text = _Title;
            Label _label = new Label { Text = _Message, Dock = DockStyle.Top, AutoSize = true };
            _List.Dock = DockStyle.Fill;
            _List.Items.AddRange(_Items.ToArray());
            _OK.Text = "OK";
            _OK.DialogResult = DialogResult.OK;
            Button _cancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            _buttons.Controls.AddRange(new Control[] { _OK, _cancel });
            // Adding the fill-docked list first and the docked label and buttons after it lets
            // those two claim their edges before the list fills the remaining space.
            Controls.AddRange(new Control[] { _List, _label, _buttons });
            AcceptButton = _OK;
            CancelButton = _cancel;
            FormClosing += (_s, _e) =>
            {
                // The selection is read while closing, so both the OK button and Enter through
                // AcceptButton, which set DialogResult to OK, store the entry.
                if (DialogResult == DialogResult.OK && _List.SelectedItem != null) _StyleName = (string)_List.SelectedItem;
            };
        }
    }
}
