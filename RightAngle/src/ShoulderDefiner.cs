/*
 * Shows a dialog that collects five shoulder dimensions, prefilled from the tool's stored
 * parametric arguments, and turns them into two parametric pieces. The constructor lays out the
 * numeric edits and subscribes Action to toolbar changes. Action sends Done to UpdateAndClose and
 * Cancel to Close, and OnClosed removes the subscription. After Done, PieceInfo holds a Body piece
 * and a Wing piece with the same dimension values; until then it is null.
 */
namespace RightAngle
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Flux.API;
    using static Flux.API.BTool;
    using static RightAngle.UILib;
    using static DictionaryExtensions;


    class ShoulderDefiner : RDialog
    {
        //-----------------------------------------------------------------------------------
        List<BParamPiece> mPieceInfo;

        //-----------------------------------------------------------------------------------
        const string W1 = "S_W1";
        /// <summary>
        /// These prefixed keys are only read to prefill the edits, while UpdateAndClose writes its
        /// values under the bare names W1, W2, H, A and R.
        /// </summary>
        const string W2 = "S_W2";
        const string H = "S_H";
        const string R = "S_R";
        const string A = "S_A";

        //-----------------------------------------------------------------------------------
        readonly RNumericEdit mW1;
        readonly RNumericEdit mW2;
        readonly RNumericEdit mH;
        readonly RNumericEdit mR;
        readonly RNumericEdit mA;
        readonly BTool mTool;

        //-----------------------------------------------------------------------------------
        public ShoulderDefiner(RDialog parent, BTool tool) : base(parent)
        {
            Caption = "Create Shoulder".X();
            Background = RBrushes.DlgBgrd;
            BorderThickness = RBorderThickness;
            Width = 428; 
            Height = 340; 
            mTool = tool;
            OKCancel = true;
            mToolBar.PWatch(Action);

            // Each field sits 35 units below the previous one, so the five edits start at y 72,
            // 107, 142, 177 and 212.
            int y = 72;
            var args = mTool.Parametric.Args;
            mW1 = MakeNumericEdit("W1", args.SafeGet(W1, 100f), 80, y, 100);
            y += 35;
            mW2 = MakeNumericEdit("W2", args.SafeGet(W2, 65f), 80, y, 100);
            y += 35;
            mH = MakeNumericEdit("H", args.SafeGet(H, 25f), 80, y, 100);
            y += 35;
            mR = MakeNumericEdit("R", args.SafeGet(R, 25f), 80, y, 100);
            y += 35;
            // The angle field is the only one built with EMeasure.Angle; the other four use the
            // Length default.
            mA = MakeNumericEdit("A", args.SafeGet(A, 30f), 80, y, 100, EMeasure.Angle);

            // Sketch of Shoulder
            Children.Add(new RImage() { Source = ResUtils.GetImage("ShoulderBig.png"), Left = 200, Top = 42 });

            DoAfter(0, () => mW1.Focus());
        }

        //-----------------------------------------------------------------------------------
        public new List<BParamPiece> PieceInfo => mPieceInfo;

        //-----------------------------------------------------------------------------------
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // PUnwatch pairs with the PWatch in the constructor, so the toolbar stops calling
            // Action on a closed dialog.
            mToolBar.PUnwatch(Action); // Tidy Up!
        }

        //-----------------------------------------------------------------------------------
        void Action(object o, ERAProp prop)
        {
            // Other toolbar property changes are ignored, and so are clicks on any command other
            // than Done or Cancel.
            if (prop != ERAProp.Click) return;
            if (mToolBar.ClickedCmd == ECmd.Done)
            {
                UpdateAndClose();
                return;
            }
            if (mToolBar.ClickedCmd == ECmd.Cancel)
            {
                Close();
            }
        }

        //-----------------------------------------------------------------------------------
        RNumericEdit MakeNumericEdit(string label, double val, int x, int y, int cx, EMeasure measure = EMeasure.Length)
        {
            // Right is derived from Width, so the constructor must set Width before building any
            // field; for x 80 and Width 428 it is 358.
            Children.Add(new RLabel(label, double.NaN, double.NaN, null, double.NaN, TextAlignment.Right, null) { Right = this.Width - x + 10, Top = y });
            var e = new RNumericEdit(val, cx, measure, null, double.NaN, -1) { Height = 30, Left = x, Top = y };
            Children.Add(e);
            return e;
        }

        //------------------------------------------------------------------------------------
        void UpdateAndClose()
        {
            mPieceInfo = [];
            // TH comes from the tool's own height rather than from any field in the dialog.
            var args = new Dictionary<string, float> { ["W1"] = (float)this.mW1.Value, ["W2"] = (float)this.mW2.Value, ["H"] = (float)this.mH.Value, ["A"] = (float)this.mA.Value, ["R"] = (float)this.mR.Value, ["TH"] = (float)mTool.Height };

            // Based on ShoulderCreator
            mPieceInfo.Add(new BParamPiece(EPiece.Body) { Args = args });
            // The Wing piece gets its own copy of the values, so the two pieces never share one
            // dictionary instance.
            mPieceInfo.Add(new BParamPiece(EPiece.Wing) { Args = args.ToDictionary(a => a.Key, v => v.Value) });
            DialogResult = true;
        }
    }
}
