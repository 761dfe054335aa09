using System;
using System.Windows.Forms;

namespace OrderFolderWatcher {
    // 程序入口：--selftest 时只跑一次自检（写日志）后退出，不显示窗口
    static class Program {
        public static bool SelfTestMode;

        [STAThread]
        static void Main(string[] args) {
            SelfTestMode = Array.IndexOf(args, "--selftest") >= 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            if (SelfTestMode) { form.RunSelfTest(); return; }
            Application.Run(form);
        }
    }
}
