/*
 * Lists the current user's personal certificates in a read-only grid where one row can be
 * selected. When Sign is pressed, it records the selected row's serial number so whoever showed
 * the dialog can read it after the dialog closes.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace ValvoRix
{
    public partial class CertificateForm : Form
    {
        /// <summary>
        /// Stays null when the dialog is cancelled or Sign is pressed with no row selected.
        /// </summary>
        public string SerialNumber { get; private set; }

        public CertificateForm()
        {
            InitializeComponent();
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var certificate in store.Certificates)
                {
                    // The values follow the column order. The true flag on the second call gives
                    // the issuer's name, and the last cell holds the serial that Sign reads back.
                    certificateGridView.Rows.Add(certificate.GetNameInfo(X509NameType.SimpleName, false),
                        certificate.GetNameInfo(X509NameType.SimpleName, true), certificate.NotAfter.ToShortDateString(), certificate.SerialNumber);
                }
            }
        }

        private void signButton_Click(object sender, EventArgs e)
        {
            if (certificateGridView.SelectedRows.Count > 0)
            {
                SerialNumber = (string)certificateGridView.SelectedRows[0].Cells[serialNumberColumn.Index].Value;
            }
        }
    }
}
