using System;
using System.Windows.Forms;
using uninst;

namespace BaseFormExample
{
    /// <summary>
    /// Shows a BaseForm window (library uninst) with a label; close it with its close button.
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            BaseForm form = new BaseForm { Width = 480, Height = 240 };
            form.Controls.Add(new Label { Text = args.Length > 0 ? args[0] : "BaseForm", Left = 40, Top = 80, AutoSize = true });
            Application.Run(form);
        }
    }
}
