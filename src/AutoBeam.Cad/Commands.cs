/*
 * Registers an AutoCAD extension that prints command hints when loaded and defines three commands:
 * one writes a machine identifier file, one reports license status, and one opens a dockable
 * beam-layout palette. The status and palette commands both read LicenseGuard.GetLicenseStatus,
 * and the palette opens only when that status is valid. The palette is kept in a static field, so
 * it is built once and later calls only make it visible again.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoBeam.Cad
{
    public sealed class Commands : IExtensionApplication
    {
        /// <summary>
        /// Static so one palette is shared across Commands instances; it stays null until the first
        /// licensed BULIANG run.
        /// </summary>
        private static PaletteSet? _palette;

        public void Initialize()
        {
            // With no active document the editor is null, and every message below is skipped.
            var editor = AcAp.DocumentManager.MdiActiveDocument?.Editor;
            editor?.WriteMessage("\n自动布梁插件已加载。");
            editor?.WriteMessage("\n命令: BULIANG");
            editor?.WriteMessage("\n机器码命令: BULIANG_MID");
            editor?.WriteMessage("\n授权状态命令: BULIANG_LICENSE");
            editor?.WriteMessage("\n授权: APP_ID=YOUR_APP_ID, license.key 放 DLL 同目录；也兼容 C:\\license.key。");
            editor?.WriteMessage("\n官网: https://vendor.example/autobeam");
            editor?.WriteMessage("\n功能: 打开自动布梁面板。\n");
        }

        public void Terminate()
        {
        }

        [CommandMethod("BULIANG_MID")]
        public void GenerateMachineId()
        {
            var editor = AcAp.DocumentManager.MdiActiveDocument?.Editor;
            var json = LicenseGuard.BuildMachineIdJson();
            var save = "C:\\machine.id";

            try
            {
                // Writes UTF-8 without a byte-order mark. If writing to the drive root throws for
                // any reason, the file goes to the user's Documents folder instead, and a failure
                // there propagates out of the command.
                File.WriteAllText(save, json, new UTF8Encoding(false));
            }
            catch
            {
                save = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "machine.id");
                File.WriteAllText(save, json, new UTF8Encoding(false));
            }

            editor?.WriteMessage($"\nV3 机器码已保存: {save}");
            editor?.WriteMessage("\n授权软件 APP_ID: YOUR_APP_ID");
            editor?.WriteMessage("\n请打开官网上传 machine.id，申请试用或扫码付款后下载 license.key。");
            editor?.WriteMessage("\n官网: https://vendor.example/autobeam\n");
        }

        [CommandMethod("BULIANG_LICENSE")]
        public void ShowLicenseStatus()
        {
            var status = LicenseGuard.GetLicenseStatus();
            var title = status.IsValid ? "自动布梁授权状态" : "自动布梁未授权";
            var icon = status.IsValid ? MessageBoxImage.Information : MessageBoxImage.Warning;

            // The same detail text is shown in a modal box and then echoed to the command line.
            System.Windows.MessageBox.Show(
                status.BuildDetailMessage(),
                title,
                MessageBoxButton.OK,
                icon);

            AcAp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n{status.BuildDetailMessage()}\n");
        }

        [CommandMethod("BULIANG")]
        public void ShowPanel()
        {
            var license = LicenseGuard.GetLicenseStatus();
            if (!license.IsValid)
            {
                System.Windows.MessageBox.Show(license.BuildDetailMessage(), "自动布梁未授权", MessageBoxButton.OK, MessageBoxImage.Warning);
                AcAp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n自动布梁未授权: {license.Message}\n如需生成机器码，请运行命令: BULIANG_MID\n");
                return;
            }

            // Reached only with a valid license, so the reminder is printed and the panel still
            // opens.
            if (license.ShouldWarnRenewal)
            {
                AcAp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n{license.Message}\n提示：授权即将到期，请提前到官网续费。\n");
            }

            // Built once, 520 by 760, dockable on the left or right, hosting a single BeamPanel.
            if (_palette == null)
            {
                _palette = new PaletteSet("自动布梁")
                {
                    Size = new System.Drawing.Size(520, 760),
                    DockEnabled = DockSides.Left | DockSides.Right
                };

                var panel = new BeamPanel();
                _palette.AddVisual("自动布梁", panel);
            }

            // Shows the palette again if the user closed it earlier.
            _palette.Visible = true;
        }
    }
}
