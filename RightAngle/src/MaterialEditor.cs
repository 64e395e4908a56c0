/*
 * Edits the bend materials in BendMaterial.All one at a time, with Next and Previous wrapping
 * around the list. SetMaterial copies the material at mMatNo into the edit fields. UpdateMaterial
 * writes changed fields back into that same object, and Next, Previous, Add and Done call it
 * before moving on. Any written change, added or deleted material, or edited deduction table sets
 * mDirty. On Done, a dirty session is saved or reloaded after a yes/no prompt.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Flux.API;
using static RightAngle.StringResources;

namespace RightAngle;

/// <summary>
/// Dialog to edit material properties with a table of relevant properties.
/// </summary>
class MaterialEditor : RDialog
{
   const int Size = 16;
   /// <summary>
   /// Display scale for tensile strength: in inch units the stored value is shown multiplied by
   /// 0.1419351, so a stored 40 shows as 5.677404. UpdateMaterial divides by the same factor when
   /// writing back.
   /// </summary>
   readonly double mSigmaFactor = RALib.Unit == EUnit.Inch ? 0.1419351 : 1;

   #region Members
   /// <summary>
   /// Never cleared, so once set it stays true for the rest of the dialog.
   /// </summary>
   bool mDirty; // Any change will set this to true
   /// <summary>
   /// Index into BendMaterial.All of the material on screen.
   /// </summary>
   int mMatNo;
   RTextBox mName;
   RNumericEdit mTensile;
   RNumericEdit mVRatio;
   RNumericEdit mHardeningExponent;
   RNumericEdit mYoungsModulus;
   RLabel mIndex;

   /// <summary>
   /// Three rows of factor pairs: mRT[i] holds the ratio and mK[i] the K factor for row i.
   /// </summary>
   readonly RNumericEdit[] mRT = new RNumericEdit[3], mK = new RNumericEdit[3];
   #endregion

   #region Constructor
   public MaterialEditor(RDialog parent) : base(parent)
   {
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Height = 530;
      Width = 540;
      Background = RBrushes.DlgBgrd;
      Caption = msg(440);
      ButtonBar = true;
      mButtonBar.Cmds = new[] { ECmd.Next, ECmd.Previous, ECmd.None, ECmd.Add, ECmd.Delete, ECmd.Deductions, ECmd.Done };
      mButtonBar.PWatch(Action);

      PopulateUI();
      SetMaterial();
   }
   #endregion

   protected override void OnClosed(EventArgs e)
   {
      mButtonBar.PUnwatch(Action);
      base.OnClosed(e);
   }

   #region Private Methods
   /// <summary>
   /// Acts on mButtonBar.ClickedCmd; commands not listed here do nothing.
   /// </summary>
   void Action(object o, ERAProp prop)
   {
      switch (mButtonBar.ClickedCmd)
      {
         case ECmd.Next:
         case ECmd.Previous:
            UpdateMaterial();
            // Wraps in both directions. With 5 materials, Previous from 0 gives (0 - 1 + 5) % 5 =
            // 4, and Next from 4 gives (4 + 1 + 5) % 5 = 0.
            mMatNo = (mMatNo + ((mButtonBar.ClickedCmd == ECmd.Next) ? 1 : -1) + BendMaterial.All.Count) % (BendMaterial.All.Count);
            SetMaterial();
            break;
         case ECmd.Done:
            UpdateMaterial();
            // Yes saves the materials; no reloads them, discarding the session's changes.
            if (mDirty)
            {
               if (PromptBox.AskYesNo(this, msg(441), true))
                  BendMaterial.Save();
               else
                  BendMaterial.Reload();
            }
            // True whenever something changed, whichever answer was given.
            DialogResult = mDirty;
            break;
         case ECmd.Deductions:   // Bend deductions
            {
            // The current material's deduction entries are edited in their own dialog, and its
            // Dirty flag carries over to mDirty.
            BendMaterial m = BendMaterial.All[mMatNo];
            var bdDlg = new BDTable(this, m.Name, 
               m.BDEntries,
               null, true);
            bdDlg.ShowDialog();
            if (bdDlg.Dirty)
               mDirty = true;
            }
            break;
         case ECmd.Add:
            mDirty = true;
            // The fields are written into the current material before the list grows; the last
            // entry of the list is then shown.
            UpdateMaterial();
            BendMaterial.AddMaterial();
            mMatNo = BendMaterial.All.Count - 1;
            SetMaterial();
            break;
         case ECmd.Delete:
            {
               int mc = BendMaterial.All.Count;
               var m = BendMaterial.All[mMatNo];
               // The only remaining material cannot be deleted.
               if (mc > 1)
               {
                  bool yes = PromptBox.AskYesNo(this, string.Format(msg(442), m.Name), true);
                  if (yes)
                  {
                     if (BendMaterial.RemoveMaterial(mMatNo))
                     {
                        // Stepping back keeps the index in range. Deleting index 2 of 3 shows
                        // index 1, and deleting index 0 shows the former second material at 0.
                        // Field edits of the removed material are not written.
                        if (mMatNo > 0)
                           mMatNo--;
                        SetMaterial();
                        mDirty = true;
                     }
                  }
               }
            }
            break;
      }
   }

   /// <summary>
   /// Each numeric edit carries its allowed range: tensile 1 to 999 in displayed units, V ratio 1
   /// to 10, n 0.01 to 1, and E 10000 to 1000000 starting at 210000. Each ratio runs 0.1 to 20 and
   /// each K factor 0.1 to 1.
   /// </summary>
   void PopulateUI()
   {
      int left = 80;
      Children.Add(new RLabel(msg(332), 210, double.NaN, null, double.NaN, TextAlignment.Right) { Top = 79 });
      Children.Add(mName = new RTextBox(200) { Left = 220, Top = 80, Height = 30 });
      Children.Add(new RLabel(msg(443), 210, double.NaN, null, double.NaN, TextAlignment.Right) { Top = 114 });
      Children.Add(mTensile = new RNumericEdit(0, 100, EMeasure.TensileStrength) { Left = 220, Top = 115, Height = 30, Min = 1, Max = 999, Owner = this });
      if (RALib.Unit == EUnit.Inch)
         Children.Add(new RLabel("kpsi", 100, double.NaN, null, Size, TextAlignment.Left) { Left = left + 254, Top = 120 });
      else
      {
         // A "2" label placed five pixels higher forms the squared unit after "kg/mm".
         Children.Add(new RLabel("kg/mm", 100, double.NaN, null, Size, TextAlignment.Left) { Left = left + 255, Top = 120 });
         Children.Add(new RLabel("2", 20, double.NaN, null, Size, TextAlignment.Left) { Left = left + 315, Top = 115 });
      }
      int top = 64;
      Children.Add(new RLabel(msg(444), 100, double.NaN, null, double.NaN, TextAlignment.Left) { TextBrush = RBrushes.HighlightText, Left = left - 40, Top = 115 + top });
      Children.Add(new RLine(20, 175, base.Width - 100, 175, RPens.GrayDot));

      Children.Add(new RLabel(msg(447), 210, double.NaN, null, double.NaN, TextAlignment.Right) { Top = 164 + top + 3 });
      Children.Add(mVRatio = new RNumericEdit(0, 100) { Left = 220, Top = 165 + top, Height = 30, Min = 1, Max = 10, Owner = this });
      top += 50;
      Children.Add(new RLabel("n", 210, double.NaN, null, double.NaN, TextAlignment.Right) { Top = 164 + top });
      Children.Add(mHardeningExponent = new RNumericEdit(0.01, 100) { Left = 220, Top = 165 + top, Height = 30, Min = 0.01, Max = 1, Owner = this });
      top += 50;
      Children.Add(new RLabel("E", 210, double.NaN, null, double.NaN, TextAlignment.Right) { Top = 164 + top + 3 });
      Children.Add(mYoungsModulus = new RNumericEdit(210000, 100) { Left = 220, Top = 165 + top, Height = 30, Min = 10000, Max = 1000000, Owner = this });
      Children.Add(new RLabel(msg(446), 210, double.NaN, null, double.NaN, TextAlignment.Right) { Top = 239 + top });
      Children.Add(new RLabel(msg(448), 95, double.NaN, null, double.NaN, TextAlignment.Center) { Left = left + 140, Top = 210 + top });
      Children.Add(new RLabel(msg(449), 95, double.NaN, null, double.NaN, TextAlignment.Center) { Left = left + 245, Top = 210 + top });
      for (int i = 0; i < 3; i++)
      {
         // Three pairs stacked 35 pixels apart, with the ratio at left 220 and the K factor at
         // left 325.
         Children.Add(mRT[i] = new RNumericEdit(0, 95) { Left = 220, Top = 240 + 35 * i + top, Height = 30, Min = 0.1, Max = 20, Owner = this });
         Children.Add(mK[i] = new RNumericEdit(0, 95) { Left = 325, Top = 240 + 35 * i + top, Height = 30, Min = 0.1, Max = 1, Owner = this });
      }

      // SetMaterial replaces this text with the real position and count.
      Children.Add(mIndex = new RLabel("1/3", 100, double.NaN, null, Size, TextAlignment.Left) { Left = left - 50, Top = base.Height - 30 });
      UILib.DoAfter(0, delegate { mName.Focus(); });
   }

   /// <summary>
   /// All three rows are first cleared to NaN, so rows beyond the material's BendKFactor count
   /// appear empty. At most three factors are shown.
   /// </summary>
   void SetMaterial()
   {
      BendMaterial m = BendMaterial.All[mMatNo];
      mName.Text = m.Name;
      mTensile.Value = m.Tensile * mSigmaFactor;
      mVRatio.Value = m.VRratio;
      mHardeningExponent.Value = m.HardeningExponent;
      mYoungsModulus.Value = m.EModulus;
      for (int i = 0; i < 3; i++)
         mRT[i].Value = mK[i].Value = double.NaN;
      for (int i = 0; i < Math.Min(3, m.BendKFactor.Length); i++)
      {
         mRT[i].Value = m.BendKFactor[i].RTRatio;
         mK[i].Value = m.BendKFactor[i].KFactor;
      }
      // One-based position, for example "2/5".
      mIndex.Text = $"{mMatNo + 1}/{BendMaterial.All.Count}";
   }

   /// <summary>
   /// Each field is compared with the material and written only when it differs, which sets mDirty.
   /// Tensile is compared in displayed units and divided by mSigmaFactor when written.
   /// </summary>
   void UpdateMaterial()
   {
      BendMaterial m = BendMaterial.All[mMatNo];
      // Name differences that EqualsIC treats as equal are not written.
      if (!mName.Text.EqualsIC(m.Name))
      {
         m.Name = mName.Text;
         mDirty = true;
      }
      if (!mTensile.Value.EQ(m.Tensile * mSigmaFactor))
      {
         m.Tensile = mTensile.Value / mSigmaFactor;
         mDirty = true;
      }
      if (!mVRatio.Value.EQ(m.VRratio))
      {
         m.VRratio = mVRatio.Value;
         mDirty = true;
      }
      if (!mHardeningExponent.Value.EQ(m.HardeningExponent))
      {
         m.HardeningExponent = mHardeningExponent.Value;
         mDirty = true;
      }
      if (!mYoungsModulus.Value.EQ(m.EModulus))
      {
         m.EModulus = mYoungsModulus.Value;
         mDirty = true;
      }
      // Existing BKFactor objects are changed in place, and new ones are made only for rows that
      // have input. Values are narrowed to float.
      var bkf = new Material.BKFactor[3];
      for (int i = 0; i < 3; i++)
      {
         // A row the material lacks is added only when a value was entered for it.
         if (i >= m.BendKFactor.Length && mK[i].Value.IsNaN() && mRT[i].Value.IsNaN()) continue;
         var bk = i < m.BendKFactor.Length ? m.BendKFactor[i] : new Material.BKFactor();
         if (!mK[i].Value.EQ(bk.KFactor))
         {
            bk.KFactor = (float)mK[i].Value;
            mDirty = true;
         }
         if (!mRT[i].Value.EQ(bk.RTRatio))
         {
            bk.RTRatio = (float)mRT[i].Value;
            mDirty = true;
         }
         bkf[i] = bk;
      }
      // Empty slots are dropped and rows sorted by RTRatio, so ratios entered as 5 then 2 are
      // stored as 2, 5. The result holds at most three factors, even if the material had more.
      m.BendKFactor = bkf.Where(a => a != null).OrderBy(a => a.RTRatio).ToArray();
   }
   #endregion
}
