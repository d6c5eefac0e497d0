/*
 * Window that shows the note and info texts of the update set stored in this program's resources.
 * When the button is pressed it connects with the typed connection string, checks the database
 * and, if the check passes, upgrades it while showing progress.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using JalvaDex.Primitives;

namespace JalvaDex
{
    /// <summary>
    /// Okno aktualizacji bazy zestawem zapisanym w zasobach tego programu.
    /// </summary>
    public partial class frm_update : Form
    {
        /// <summary>
        /// Read once in the constructor and shared by the button and progress handlers.
        /// </summary>
        SQLUpdaterOptions _opcje;

        public frm_update()
        {
            InitializeComponent();
            _opcje = SQLUpdaterOptions.Read();
            txt_notka.Text = _opcje.GetNotkaText();
            txt_info.Text = _opcje.GetInfoText();
        }

        private void btn_update_Click(object sender, EventArgs e)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(txt_connection.Text))
                {
                    conn.Open();
                    // A non-empty reason is shown and the upgrade is skipped; the using block
                    // still closes the connection.
                    string powod = _opcje.UpgradeCheck(conn, conn.Database);
                    if (powod != "")
                    {
                        MessageBox.Show(powod, Text);
                        return;
                    }
                    _opcje.Upgrade(conn, conn.Database, new ProgressChangedEventHandler(upgrade_ProgressChanged));
                }
                // Reached only when Upgrade returns without throwing; errors go to the catch block
                // below.
                MessageBox.Show("Aktualizacja zakończona.", Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text);
            }
        }

        private void upgrade_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Percentages from 0 to 100 fit the bar's default range, and Refresh repaints it
            // immediately instead of waiting for the message loop.
            progress.Value = e.ProgressPercentage;
            progress.Refresh();
        }
    }
}
