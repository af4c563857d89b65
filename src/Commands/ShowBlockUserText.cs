/*
 * Asks for block instances and, for each one, gathers its user texts, its insertion point and its
 * object reference into BlockUserTextData, numbered in selection order. The list is then shown in
 * a modeless BlockUserTextViewerDialog owned by Rhino's main window.
 */
using Eto.Forms;
using MIVENIX.Forms;
using MIVENIX.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;

namespace MIVENIX.Commands
{
    public class ShowBlockUserText : Rhino.Commands.Command
    {
        public override string EnglishName => "mivenixShowBlockUserText";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("ユーザーテキストを表示したいブロックを選択してください");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var allData = new List<BlockUserTextData>();
            // Gives the IDs 0, 1, 2 … in selection order, counting only the objects that are
            // added.
            int index = 0;

            foreach (var obj in go.Objects())
            {
                // Objects that are not instances are skipped without using up an ID.
                if (!(obj.Object() is InstanceObject inst)) continue;

                var dict = UserTextHelper.GetUserTexts(inst);
                var basePoint = Point3d.Origin;
                // The origin moved by the instance transform is the block's insertion point.
                basePoint.Transform(inst.InstanceXform);

                allData.Add(new BlockUserTextData
                {
                    ID = index++,
                    BasePoint = basePoint,
                    UserTexts = dict,
                    ObjRef = obj
                });
            }

            // The list is empty only when no selected object was an InstanceObject; blocks without
            // any user text are still added.
            if (allData.Count == 0)
            {
                RhinoApp.WriteLine("⚠️ ユーザーテキスト付きブロックが見つかりませんでした。");
                return Result.Failure;
            }

            var dlg = new BlockUserTextViewerDialog(doc, allData)
            {
                Resizable = true,
                Topmost = true
            };

            // Owner を Rhino のメインウィンドウに
            dlg.Owner = RhinoEtoApp.MainWindow;

            // Rhino UI スレッドで表示（RunCommand から安全に開く）
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                // Show is modeless, so the command returns Success without waiting for the dialog
                // to close.
                dlg.Show();
                // 入力を Rhino 側に戻すため
                RhinoApp.SetFocusToMainWindow();
            });

            return Result.Success;
        }
    }
}
