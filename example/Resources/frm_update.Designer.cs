namespace JalvaDex
{
    partial class frm_update
    {
        private System.Windows.Forms.TextBox txt_notka;
        private System.Windows.Forms.TextBox txt_info;
        private System.Windows.Forms.Label lbl_connection;
        private System.Windows.Forms.TextBox txt_connection;
        private System.Windows.Forms.Button btn_update;
        private System.Windows.Forms.ProgressBar progress;

        private void InitializeComponent()
        {
            this.txt_notka = new System.Windows.Forms.TextBox();
            this.txt_info = new System.Windows.Forms.TextBox();
            this.lbl_connection = new System.Windows.Forms.Label();
            this.txt_connection = new System.Windows.Forms.TextBox();
            this.btn_update = new System.Windows.Forms.Button();
            this.progress = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // txt_notka
            this.txt_notka.Location = new System.Drawing.Point(12, 12);
            this.txt_notka.Multiline = true;
            this.txt_notka.ReadOnly = true;
            this.txt_notka.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txt_notka.Size = new System.Drawing.Size(460, 120);
            // txt_info
            this.txt_info.Location = new System.Drawing.Point(12, 138);
            this.txt_info.Multiline = true;
            this.txt_info.ReadOnly = true;
            this.txt_info.Size = new System.Drawing.Size(460, 60);
            // lbl_connection
            this.lbl_connection.Location = new System.Drawing.Point(12, 207);
            this.lbl_connection.Size = new System.Drawing.Size(460, 16);
            this.lbl_connection.Text = "Połączenie z bazą (connection string):";
            // txt_connection
            this.txt_connection.Location = new System.Drawing.Point(12, 226);
            this.txt_connection.Size = new System.Drawing.Size(460, 20);
            // btn_update
            this.btn_update.Location = new System.Drawing.Point(372, 256);
            this.btn_update.Size = new System.Drawing.Size(100, 23);
            this.btn_update.Text = "Aktualizuj";
            this.btn_update.Click += new System.EventHandler(this.btn_update_Click);
            // progress
            this.progress.Location = new System.Drawing.Point(12, 256);
            this.progress.Size = new System.Drawing.Size(350, 23);
            // frm_update
            this.ClientSize = new System.Drawing.Size(484, 291);
            this.Controls.Add(this.txt_notka);
            this.Controls.Add(this.txt_info);
            this.Controls.Add(this.lbl_connection);
            this.Controls.Add(this.txt_connection);
            this.Controls.Add(this.btn_update);
            this.Controls.Add(this.progress);
            this.Text = "SQLUpdater";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
