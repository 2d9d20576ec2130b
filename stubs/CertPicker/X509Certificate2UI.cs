// Stand-in for the Windows certificate picker (X509Certificate2UI in System.Security.dll), which Mono does not implement:
// a plain WinForms dialog listing the certificates, returning the chosen one, or none on Cancel.
using System.Threading;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection
    }

    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            // The dialog leaves no WinForms context on the caller's thread, as the system's dialog does not:
            // under Mono a later blocking web request (the TSA's) would wait on it forever.
            var context = SynchronizationContext.Current;
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add("Chủ thể", 260);
            list.Columns.Add("Nhà cung cấp", 160);
            list.Columns.Add("Ngày hết hạn", 90);
            foreach (X509Certificate2 certificate in certificates)
            {
                list.Items.Add(new ListViewItem(new[] { certificate.Subject, certificate.Issuer, certificate.NotAfter.ToString("dd/MM/yyyy") }) { Tag = certificate });
            }
            if (list.Items.Count > 0)
                list.Items[0].Selected = true;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            var selected = new X509Certificate2Collection();
            using (var form = new Form { Text = title, Width = 540, Height = 320, AcceptButton = ok, CancelButton = cancel, StartPosition = FormStartPosition.CenterScreen })
            {
                form.Controls.Add(list);
                form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top });
                form.Controls.Add(buttons);
                if (form.ShowDialog() == DialogResult.OK && list.SelectedItems.Count > 0)
                    selected.Add((X509Certificate2)list.SelectedItems[0].Tag);
            }
            SynchronizationContext.SetSynchronizationContext(context);
            return selected;
        }
    }
}
