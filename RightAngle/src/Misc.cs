/*
 * Defines the small modal dialogs that the bend-programming screens open for one value or choice
 * each: a prebend angle, a station X position, a setup assignment, the run-or-edit choice, a bump
 * step count and product activation. Each dialog builds its controls in the constructor at fixed
 * pixel positions, subscribes handlers with PWatch, and removes those subscriptions with PUnwatch
 * in OnClosed. Results reach callers through a Target property, DialogResult, a static field, or
 * direct changes to the BendOp, BendTech or setups passed in. SetupAssigner keeps the last save
 * and load folders in static fields so later instances open in the same place.
 */
namespace RightAngle
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Windows;
	using EnterpriseRA;
	using Flux.API;

	internal class PrebendAngleDlg : RDialog
	{
		private readonly RNumericEdit mEdit;

		public PrebendAngleDlg(RDialog parent, int angle, bool iHemPre)
			: base(parent, false, true, true, false, false)
		{
			this.Left = 600;
			this.Top = 250;
			this.Width = 330;
			this.Height = 130;
			this.WindowStartupLocation = WindowStartupLocation.Manual;
			this.Background = RBrushes.DlgBgrd;
			this.BorderThickness = RBorderThickness;

			this.Children.Add(new RLabel(StringExtensions.X(286), 180, double.NaN, null, double.NaN, TextAlignment.Right)
			{
				Left = 20, Top = 20,
			});
			// The edit starts halfway between the given angle and 180; for example an angle of 90
			// starts at 135, with a range of 95 to 175 from the lines below.
			var start = (angle + 180) / 2d;
			this.Children.Add(this.mEdit = new RNumericEdit(start, 100, EMeasure.Angle)
			{
				Left = 210, Top = 20, Height = 30,
			});
			this.mEdit.Min = angle + 5;
			this.mEdit.Max = 175;
			this.mEdit.Owner = this;
			// For a hem prebend the range becomes 10 to 60, replacing the angle-based limits set
			// just above.
			if (iHemPre)
			{
				this.mEdit.Min = 10;
				this.mEdit.Max = 60;
			}

			this.OKCancel = true;
			// The toolbar subscription is removed again in OnClosed.
			this.mToolBar.PWatch(this.Action);
			UILib.DoAfter(0, () => this.mEdit.Focus());
		}

		public double Target => this.mEdit.Value;

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			this.mToolBar.PUnwatch(this.Action);
		}

		private void Action(object o, ERAProp prop)
		{
			// DialogResult is true only when the Done command was clicked, and false for any other
			// toolbar click.
			if (prop == ERAProp.Click)
				this.DialogResult = this.mToolBar.ClickedCmd == ECmd.Done;
		}
	}

	internal class StationPositionDlg : RDialog
	{
		private readonly RNumericEdit mEdit;
		private readonly BendOp mOp;
		private readonly BendTech mTech;

		public StationPositionDlg(RDialog parent, BendTech tech, BendOp op, bool allowEdit)
			: base(parent, false, true, true, false, false)
		{
			this.mOp = op;
			this.mTech = tech;
			this.Left = 605;
			this.Top = 240;
			this.Width = 340;
			this.Height = 128;
			this.WindowStartupLocation = WindowStartupLocation.Manual;
			this.Background = RBrushes.DlgBgrd;
			this.BorderThickness = RBorderThickness;

			var y = 20;
			this.Children.Add(new RLabel(StringExtensions.X(287), 180, double.NaN, null, double.NaN, TextAlignment.Right)
			{
				Left = 10, Top = y,
			});
			this.Children.Add(this.mEdit = new RNumericEdit(op.XPosition, 100, EMeasure.Length)
			{
				Left = 195, Top = y, Height = 28, IsEnabled = allowEdit,
			});
			this.Children.Add(UI.MakeUnitLabel(EMeasure.Length, this.mEdit, null));
			var brake = RUtils.Brake;
			// The range spans the table width centred on NCXCenter; a 3000-wide table centred at 0
			// gives -1500 to 1500.
			this.mEdit.Min = -brake.TableWidth / 2 + brake.NCXCenter;
			this.mEdit.Max = brake.TableWidth / 2 + brake.NCXCenter;
			this.mEdit.Owner = this;

			this.OKCancel = true;
			this.mToolBar.PWatch(this.Action);
			UILib.DoAfter(0, () => this.mEdit.Focus());
		}

		public double Target => this.mEdit.Value;

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			this.mToolBar.PUnwatch(this.Action);
		}

		private void Action(object o, ERAProp prop)
		{
			if (prop != ERAProp.Click)
				return;

			if (this.mToolBar.ClickedCmd == ECmd.Done)
			{
				// The op's position is read before any mounts or ops are moved, so diff is the
				// full shift requested; moving from 500 to 480 gives diff 20, and everything moves
				// by -20.
				var diff = this.mOp.XPosition - this.mEdit.Value;

				// Apply change to this op
				this.mOp.Mounts.ForEach(a => a.XPosition -= diff);

				// Apply change to any op whose mounts all belong to this op's setup
				var set = this.mOp.Mounts.ToHashSet();
				// This op's own mount set is a subset of itself, so this op is shifted too and
				// ends at the edited value. An op with no mounts also matches, because the empty
				// set is a subset of any set.
				this.mTech.Ops.Where(a => a.Mounts.ToHashSet().IsSubsetOf(set))
					.ForEach(a => a.XPosition -= diff);

				this.DialogResult = true;
			}
			else
				this.DialogResult = false;
		}
	}

	[PStatic]
	internal class SetupAssigner : RDialog
	{
		/// <summary>
		/// Both folders are static and persist between dialog instances; each is updated only after
		/// a successful save or load.
		/// </summary>
		[PStatic] private static string sSaveSetupPath = RALib.DataFolder;
		[PStatic] private static string sLoadSetupPath = RALib.DataFolder;
		private readonly bool mAllowNewSetup;
		private readonly BendOp mOp;
		private readonly BendTech mTech;
		private readonly Radiobutton mSelection;
		private readonly RButton mMergeSetup;
		private readonly RButton mSaveSetup;
		private readonly RButton mLoadSetup;
		private readonly Part mPart;

		public SetupAssigner(
			RDialog parent, Part part, BendTech tech, BendOp bendOp,
			bool allowNewSetup = false
		) : base(parent, false, true, true, false, true)
		{
			this.WindowStartupLocation = WindowStartupLocation.Manual;
			this.Background = RBrushes.DlgBgrd;
			this.BorderThickness = RBorderThickness;
			this.mPart = part;
			this.mOp = bendOp;
			this.mTech = tech;
			this.mAllowNewSetup = allowNewSetup;

			// When new setups are allowed, the first radio option is an extra entry with an empty
			// detail line, so every setup index is offset by one in the list.
			var cap = StringExtensions.X(289);
			var name = StringExtensions.X(292);
			List<string> setupOptions = [];
			List<string> setupDetail = [];
			if (allowNewSetup)
			{
				cap = StringExtensions.X(288);
				name = StringExtensions.X(290);
				setupOptions.Add(StringExtensions.X(291));
				setupDetail.Add("");
			}

			this.Caption = cap;

			// Generate setup descriptions
			var setups = tech.Setups.ToList();
			var selection = 0;
			for (var i = 0; i < setups.Count; ++i)
			{
				var setup = setups[i];
				// Setups are matched to ops by position in the list: setup i owns the ops whose
				// SetupNo equals i.
				var ops = tech.Ops.Where(a => a.SetupNo == i).ToList();
				setupOptions.Add(string.Format(name, (i + 1).ToString()));
				if (ops.Count == 0)
					setupDetail.Add(StringExtensions.X(293));
				else
				{
					setupDetail.Add(string.Format(
						StringExtensions.X(294),
						string.Join(",", ops.Select(a => (a.SeqNo + 1).ToString()))));
					for (int j = 0; j < ops.Count; ++j)
					{
						if (ops[j].SeqNo != bendOp.SeqNo)
							continue;

						// Preselects the setup holding an op with the same SeqNo as the edited op,
						// adding one when the extra first option is present.
						selection = allowNewSetup ? i + 1 : i;
						break;
					}
				}
			}

			// Layout dialog
			var sels = new Radiobutton(setupOptions.ToArray())
			{
				Left = 25,
				Top = 45,
				AuxText = setupDetail.ToArray(),
				Pitch = 55
			};
			sels.DotBrush = RBrushes.RadioBtn;
			sels.DotBgrdBrush = RBrushes.RadioBtnBgrd;
			sels.Selection = selection;
			sels.DotMargin = 3;
			this.mSelection = sels;
			this.Children.Add(sels);
			var maxWidth = sels.MaxAuxWidth;

			var extra = allowNewSetup ? 150 : 0;
			this.Width = Math.Max(300, maxWidth + 80);
			// Each option takes Pitch pixels; three options without new setups give 55 * 3 + 115 =
			// 280. Subtracting from 925 and 700 pins the dialog's right edge and bottom edge at
			// fixed screen points whatever its size.
			this.Height = sels.Pitch * setupOptions.Count + 115 + extra;
			this.Left = 925 - this.Width;
			this.Top = 700 - this.Height;

			if (allowNewSetup)
			{
				// The three setup buttons sit 50 apart, starting 215 above the bottom edge, inside
				// the 150 extra pixels added to the height.
				var y = this.Height - 115 - 100;
				this.mMergeSetup = this.MakeButton(ERTag.MergeSetup, y);
				this.mMergeSetup.PWatch(this.OnMergeClicked);

				y += 50;
				this.mSaveSetup = this.MakeButton(ERTag.SaveSetup, y);
				this.mSaveSetup.PWatch(this.SaveSetup);

				y += 50;
				this.mLoadSetup = this.MakeButton(ERTag.LoadSetup, y);
				this.mLoadSetup.PWatch(this.LoadSetup);
			}

			this.OKCancel = true;
			this.mToolBar.PWatch(this.Action);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			this.mToolBar.PUnwatch(this.Action);
			this.mMergeSetup?.PUnwatch(this.OnMergeClicked);
			this.mSaveSetup?.PUnwatch(this.SaveSetup);
			this.mLoadSetup?.PUnwatch(this.LoadSetup);
		}

		private void Action(object o, ERAProp prop)
		{
			if (prop != ERAProp.Click)
				return;

			if (this.mToolBar.ClickedCmd == ECmd.Done)
			{
				// SetupNo is -1 when the extra first option is chosen, which can only happen when
				// new setups are allowed.
				var no = this.SetupNo;
				if (!this.mAllowNewSetup)
				{
					// Assign a setup to an op (only used for one-op re-assignment)
					var glob = new BendOpGlob(this.mOp);
					glob.AssignSetup(no);
				}
				else
				{
					// The new-setup option gives a fresh empty setup owned by the op's owner; any
					// other choice gives a clone, so later edits do not change the setup it was
					// copied from.
					this.mOp.Setup = no == -1
						? new BendSetup(this.mOp.Owner)
						: this.mTech.Setups[no].Clone();
				}
			}

			// Close is reached for every toolbar click, so Cancel closes without changing
			// anything.
			this.Close();
		}

		private void OnMergeClicked(object o, ERAProp prop)
		{
			// Add all the mounts from 'selected' setup to the 'here' setup and all the ops that see them
			var setupNo = this.SetupNo;
			// Merging does nothing for the new-setup option or for the setup the op already uses.
			if (setupNo == -1 || setupNo == this.mOp.SetupNo)
				return;

			var mounts = this.mOp.Setup.Mounts.ToList();
			var mergeMounts = this.mTech.Setups[setupNo].Mounts.ToList();

			// Panic check for overlapping mounts
			var mountRanges = mounts.Select(a => new DRange(a.LPosition, a.LPosition + a.Length));
			var mergeRanges = mergeMounts.Select(a => new DRange(a.LPosition, a.LPosition + a.Length));
			if (mountRanges.Any(a => mergeRanges.Any(b => a.Overlaps(b))))
			{
				Toast.Error(StringExtensions.X(574));
				return;
			}

			var opList = this.mOp.Setup.OpsUsing.Concat(this.mTech.Setups[setupNo].OpsUsing);
			// The merged mounts go into a new setup owned by the tech, and every op that used
			// either setup is moved onto it.
			BendSetup setup = new(this.mTech);
			mounts.Concat(mergeMounts).ForEach(a => setup.AddMount(a));
			foreach (BendOp op in opList)
				op.Setup = setup;

			this.Close();
		}

		private void SaveSetup(object o, ERAProp prop)
		{
			var setupNo = this.SetupNo;
			// Saving needs an existing setup, so the new-setup option is ignored.
			if (setupNo == -1)
				return;

			var dlg = new FileOpenDlg(
				StringExtensions.X(575), sSaveSetupPath, "*.bsetup", true);
			if (dlg.ShowDialog() != true)
				return;

			// Create fileName as {Folder}/{PartName}-Setup{SetupNo}.bsetup
			var fileName = Path.Combine(
				dlg.SelectedFolder, $"{this.mPart.Info.Name}-Setup{setupNo + 1}.bsetup");
			// The part-based name is passed through SanitizeFilename and GenerateNextFilename
			// before the setup is written there.
			fileName = RA.GenerateNextFilename(RA.SanitizeFilename(fileName)).Item1;
			this.mTech.Setups[setupNo].Save(fileName);
			sSaveSetupPath = dlg.SelectedFolder;

			Toast.Error(StringExtensions.X(577, [fileName]));
		}

		private void LoadSetup(object o, ERAProp prop)
		{
			var dlg = new FileOpenDlg(
				StringExtensions.X(576), sLoadSetupPath, "*.bsetup");
			if (dlg.ShowDialog() != true)
				return;

			var setup = BendSetup.Load(dlg.SelectedFile);
			// The loaded setup is attached to this tech and replaces the op's setup, but the
			// dialog stays open.
			setup.Owner = this.mTech;
			this.mOp.Setup = setup;
			sLoadSetupPath = dlg.SelectedFolder;
		}

		private RButton MakeButton(ERTag tag, double top)
		{
			var btn = new RButton(tag, 200, double.NaN, null, double.NaN)
			{
				Top = top
			};
			// Centres the button horizontally using the dialog's current Width, so the width must
			// be set before any buttons are made.
			btn.Left = this.Width / 2 - btn.Width / 2;
			this.Children.Add(btn);
			return btn;
		}

		/// <summary>
		/// Converts the radio index to a setup index, subtracting one when the extra new-setup
		/// option occupies index 0.
		/// </summary>
		private int SetupNo => this.mAllowNewSetup
			? this.mSelection.Selection - 1
			: this.mSelection.Selection;
	}

	internal class RunOrEditChooser : RDialog
	{
		private const int TextSize = 21;
		/// <summary>
		/// Holds the result as a static: 0 for cancel or plain close, 1 for edit, 2 for run.
		/// </summary>
		private static int sChoice;
		private readonly RButton mEdit;
		private readonly RButton mRun;
		private readonly RButton mCancel;

		public RunOrEditChooser()
			: base(null, true, false, true, false, false)
		{
			this.Width = 470;
			this.Height = 280;
			this.Background = RBrushes.DlgBgrd;

			var y = 30;
			this.Children.Add(new RLabel(StringExtensions.X(296), 200, double.NaN, null, TextSize)
			{
				Left = 20, Top = y,
			});
			y += 30;
			this.Children.Add(new RLabel(StringExtensions.X(297), 200, double.NaN, null, TextSize)
			{
				Left = 20, Top = y,
			});
			y += 60;
			this.mEdit = new RButton(ERTag.EditModel, 430, 40, null, TextSize)
			{
				Left = 20, Top = y,
			};
			this.mEdit.PWatch(this.Action);
			this.Children.Add(this.mEdit);
			y += 50;
			this.mRun = new RButton(ERTag.RunPgm, 430, 40, null, TextSize)
			{
				Left = 20, Top = y,
			};
			this.mRun.PWatch(this.Action);
			this.Children.Add(this.mRun);
			y += 50;
			this.mCancel = new RButton(ERTag.Cancel, 430, 40, null, TextSize)
			{
				Left = 20, Top = y,
			};
			this.mCancel.PWatch(this.Action);
			this.Children.Add(this.mCancel);
		}

		public static int Choose()
		{
			// Reset before each showing, because the static keeps the previous call's value.
			sChoice = 0;
			_ = new RunOrEditChooser().ShowDialog();
			return sChoice;
		}

		protected override void OnClosed(EventArgs e)
		{
			this.mEdit.PUnwatch(this.Action);
			this.mRun.PUnwatch(this.Action);
			this.mCancel.PUnwatch(this.Action);
			base.OnClosed(e);
		}

		private void Action(object sender, ERAProp prop)
		{
			// Any sender other than Edit or Run, such as Cancel, leaves the choice at 0.
			if (sender == this.mEdit)
				sChoice = 1;
			else if (sender == this.mRun)
				sChoice = 2;

			this.Close();
		}
	}

	internal class BumpBendCounter : RDialog
	{
		private readonly BendOp mOp;
		private readonly RNumericEdit mEdit;
		private readonly RButton mUpdate;

		public BumpBendCounter(RDialog parent, BendOp op) 
			: base(parent, false, true, true, false, false)
		{
			this.WindowStartupLocation = WindowStartupLocation.Manual;
			this.Width = 270;
			this.Height = 114;
			this.Background = RBrushes.DlgBgrd;
			this.BorderThickness = RBorderThickness;
			this.mOp = op;

			this.Children.Add(new RLabel(StringExtensions.X(45), 130, double.NaN, null, double.NaN, TextAlignment.Right)
			{
				Left = 10, Top = 20,
			});
			this.Children.Add(this.mEdit = new RNumericEdit(
				this.mOp.BumpStepCount, 100, EMeasure.None) {
				 Height = 28, Owner = this, Min = 1, Max = 100, Left = 155, Top = 20,
			});
			this.Children.Add(this.mUpdate = new RButton(ERTag.UpdateStepCount, 240, 35, null, double.NaN)
			{
				Left = 15, Top = 60
			});
			this.mUpdate.PWatch(this.UpdateStepCount);

			UILib.DoAfter(0, () => this.mEdit.Focus());
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			this.mUpdate.PUnwatch(this.UpdateStepCount);
		}

		private void UpdateStepCount(object o, ERAProp prop)
		{
			// Values below 3 turn bumping off and keep the stored step count; otherwise the value
			// is truncated to int, so 7.9 becomes 7.
			if (this.mEdit.Value < 3)
			{
				this.mOp.IsBumping = false;
			}
			else
			{
				this.mOp.IsBumping = true;
				this.mOp.BumpStepCount = (int)this.mEdit.Value;
			}

			this.Close();
		}
	}

	internal class ActivateRA : RDialog
	{
		private RTextBox mRegisteredTo;
		private RTextBox mSerial;
		private RLabel mError;
		private RButton mRegister;
		private RButton mDemo;

		public ActivateRA()
			: base(null, true, false, true, false, false)
		{
			this.Width = 590;
			this.Height = 350;
			this.Background = RBrushes.DlgBgrd;

			this.PopulateUI();

			this.Caption = StringExtensions.X(301);

			this.PopulateUI();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			this.mRegister.PUnwatch(this.OnRegisterClick);
			this.mDemo.PUnwatch(this.OnCancelClick);

			// Closing without a valid permit ends the application, so the program cannot go on
			// unregistered.
			if (!Permit.IsValid)
				Application.Current.Shutdown();
		}

		private void PopulateUI()
		{
			var x = 21d;
			this.Children.Add(new RLabel(StringExtensions.X(302))
			{
				Left = x,
				Top = 80,
			});
			this.Children.Add(new RLabel(StringExtensions.X(303))
			{
				Left = x,
				Top = 107,
			});
			x = this.Width - 190;
			var y = 182;
			this.Children.Add(new RLabel(StringExtensions.X(304), double.NaN, double.NaN, null, double.NaN, TextAlignment.Right)
			{
				Right = x,
				Top = y,
			});
			this.Children.Add(new RLabel(StringExtensions.X(305), double.NaN, double.NaN, null, double.NaN, TextAlignment.Right)
			{
				Right = x,
				Top = y + 45,
			});
			this.Children.Add(this.mError = new RLabel(
				"", double.NaN, double.NaN, null, 17, TextAlignment.Right, RBrushes.HighlightText)
			{
				Left = 10, Top = 346,
			});
			this.Children.Add(this.mRegisteredTo = new RTextBox(
				350, UILib.MonospacedFont)
			{
				Left = 200,
				Top = y,
				Height = 30,
			});
			this.Children.Add(this.mSerial = new RTextBox(350, UILib.MonospacedFont)
			{
				Left = 200,
				Top = y + 45,
				Height = 30,
			});

			this.Children.Add(this.mRegister = new RButton(
				ERTag.Register, 170, 40, UILib.BigFont, 24));
			this.Children.Add(this.mDemo = new RButton(
				ERTag.Cancel, 170, 40, UILib.BigFont, 24));
			this.mRegister.Top
				= this.mDemo.Top = 280;
			this.mRegister.Left = 200;
			this.mDemo.Left = 380;
			this.mRegister.PWatch(this.OnRegisterClick);
			this.mDemo.PWatch(this.OnCancelClick);
		}

		private void OnCancelClick(object o, ERAProp prop)
		{
			// Cancel always ends the application with exit code 0.
			Application.Current.Shutdown(0);
		}

		private void OnRegisterClick(object o, ERAProp prop)
		{
			this.TryRegister();
		}

		private void TryRegister()
		{
			var user = this.mRegisteredTo.Text;

			if (user.IsBlank())
			{
				this.SetError(StringExtensions.X(307));
				this.mRegisteredTo.Focus();
				return;
			}

			// Sanitize and check the serial number
			var chars = this.mSerial.Text.Where(a => char.IsDigit(a) || char.IsLetter(a)).ToList();
			if (chars.Count != 20 && chars.Count != 16)
			{
				this.SetError(StringExtensions.X(308));
				this.mSerial.Focus();
				return;
			}

			Toast.Show(StringExtensions.X(309));
			try
			{
				// A false result from Register shuts down the application; a thrown error instead
				// shows a message and keeps the dialog open for another try.
				if (Permit.Register(this.mRegisteredTo.Text, this.mSerial.Text.Trim()))
					this.Close();
				else
					Application.Current.Shutdown(0);
			}
			catch (Exception e)
			{
				var msg = Permit.LastError.ToMsg();
				// Uses the permit's last-error message, and falls back to the exception text when
				// that is blank.
				this.SetError(msg.IsBlank() ? e.Message : msg);
			}
			finally
			{
				// Toast.Show(null) runs after every attempt, whether Register succeeds, fails or
				// throws.
				Toast.Show(null);
			}
		}

		private void SetError(string message)
		{
			this.mError.Text = message;
			// The error label sits at Top 346, just past the 350 default height, so the dialog
			// grows to 380 to bring it into view.
			this.Height = 380;
		}
	}
}
