/*
 * Shows a recorded trace as a zoomable chart with two vertical cursor lines. Its status bar lists
 * each field's values at both cursors and its maximum, the time between the cursors, and bit
 * panels for inputs, outputs and status. The constructor and Reload run Init, which builds the
 * layout, parses the file, fills the status columns, draws the cursors and hooks the editor's
 * mouse events; Disconnect unhooks them. The toolbar saves, exports, opens and configures traces,
 * and picks which cursor the mouse and arrow keys move through Position. Names and folders live in
 * static fields shared with AutoSave.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Path = System.IO.Path;
using static RightAngle.StringResources;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Flux.API;
using Petrel;

namespace RightAngle
{
	[PStatic]
	class TraceView : RDialog, ILEDStatusInfo
	{
		public TraceView(RDialog parent, ITraceInfo pgm)
			: base(parent, false, false, true, true, false)
		{
			mPgm = pgm;
			Init(Trace.FileName);
			Focusable = true;  // This is needed for on PreviewKeyDown to be called
		}

		[PStatic] static bool sAutoSaveTrace = false;
		[PStatic] static int sAutoSaveID;
		/// <summary>
		/// Serializes AutoSave calls, which share the counter, base name and folder.
		/// </summary>
		static readonly Object mLockObj = new Object();

		public static bool AutoSaveTrace
		{
			get { return sAutoSaveTrace; }
		}

		/// <summary>
		/// Row 0 reads DIP, row 1 DOP and row 2 Status, taking the value at the active cursor as an
		/// integer bit mask. For example, a value of 5 gives true for columns 0 and 2, since the
		/// shift binds before '&amp;'.
		/// </summary>
		public bool GetStatus(int rowNo, int columnNo)
		{
			var data = mTrace.DIP;
			if (rowNo == 1) data = mTrace.DOP;
			if (rowNo == 2) data = mTrace.Status;
			var status = (int)data[Position].A.Y;
			return (status >> columnNo & 1) > 0;
		}

		public string[] GetRowHeader(int rowNo)
		{
			switch (rowNo)
			{
				case 0: return new[] { "Fast closing", "Slow closing", "Pressing", "Decomp.", "Opening" };
				case 1:
					return new[] { "Mute point", "Mute point 2", "Pinch point", "LDP reached", "End of decom.",
                                "UDP reached" };

				// Status labels depend on machine type: six for hydraulic and eight for either
				// hybrid variant. Any other type or variant falls through to null.
				case 2:
					switch (MLib.YAxisSettings.General.MachineType)
					{
						case EMachineType.Hydraulic: return new[] { X(691), X(692), X(693), X(694), X(695), X(696) };
						case EMachineType.Hybrid:
							switch (MLib.YAxisSettings.General.HybridType)
							{
								case EHybridType.Rexroth: return new[] { X(691), X(692), X(697, "S1"), X(697, "S2"), X(697, "S3"), X(697, "S4"), X(697, "S5"), X(697, "S6") };
								case EHybridType.ePrAX: return new[] { X(691), X(692), X(693), X(697, "MB1"), X(697, "MB3"), X(697, "MB4"), X(697, "MB5"), X(697, "MB6") };
							}
							break;
					}
					break;
			}

			return null;
		}

		Flux.API.Color32 mTimeLineClr = Flux.API.Color32.Nil;
		readonly VerticalToolbar mBar = new VerticalToolbar();
		readonly DockPanel mPanel = new DockPanel { Width = UILib.ScreenSize.Item1, Height = UILib.ScreenSize.Item2 };
		[PStatic] static string sName = "TraceFile";
		[PStatic] static string sSaveTraceFolder = RALib.DataFolder;
		[PStatic] static string sSaveCSVFolder = RALib.DataFolder;
		[PStatic] static string sOpenTraceFolder = RALib.DataFolder;
		[PStatic] static string sBaseName = "TraceFile";
		[PStatic] static string sAutoSaveFolder = Path.Combine(RALib.DataFolder, "Trace");
		readonly StatusBar mStatus = new StatusBar { Background = RBrushes.WinBgrd, VerticalAlignment = VerticalAlignment.Top };
		Part mPart;
		DwgEditor mEditor;
		DockPanel mTitlePanel;
		RDWGViewChanger mZoomPan;
		string mFileName;
		Trace mTrace;
		TextBlock[] mLine1;
		TextBlock[] mLine2;
		TextBlock[] mMax;
		TextBlock[] mTitle;
		TextBlock mTime;
		BitWisePanel mBWPanel;

		private readonly ITraceInfo mPgm;

		private bool mLineInPos1 = true;

		/// <summary>
		/// Copies the current trace file into the auto-save folder under a name ending in ~NN. When
		/// GenerateNextFilename reports the name is not new, the code uses its returned name and
		/// re-reads sAutoSaveID from the two characters after the last '~', but only when more than
		/// two follow it. Otherwise the counter names the file and then advances modulo 100, so the
		/// save after ~99 overwrites ~00.
		/// </summary>
		public static void AutoSave()
		{
			lock (mLockObj)
			{
				if (!Directory.Exists(sAutoSaveFolder))
					Directory.CreateDirectory(sAutoSaveFolder);

				var fileName = Path.Combine(sAutoSaveFolder, sBaseName + "~00.dat");
				var (s, isNew) = RA.GenerateNextFilename(fileName, "00");
				if (!isNew)
				{
					fileName = s;
					var index = s.LastIndexOf("~", StringComparison.InvariantCultureIgnoreCase);
					sAutoSaveID = 0;
					if (index != -1 && s.Length - 1 - index > 2)
						sAutoSaveID = s.Substring(index + 1, 2).ToInt();
				}
				else
				{
					fileName = Path.Combine(sAutoSaveFolder, $"{sBaseName}{"~"}{sAutoSaveID:00}.dat");
					sAutoSaveID = (sAutoSaveID + 1) % 100;
				}
				File.Copy(Trace.FileName, fileName, true);
			}
		}

		/// <summary>
		/// Order matters: AddUI loads the trace and creates mEditor, which CreateUI and
		/// UpdateStatus need. When loading fails, mEditor stays null, and those steps and the mouse
		/// hooks are skipped.
		/// </summary>
		void Init(string fileName)
		{
			mFileName = fileName;
			AddUI();
			CreateUI();
			UpdateStatus();
			if (mEditor != null)
			{
				mEditor.OnMouseDown2 += OnPtChanged;
				mEditor.OnMouseMove2 += OnPtChanged;
			}
		}

		/// <summary>
		/// Undoes Init by clearing the visual tree and status items and removing the toolbar and
		/// mouse handlers. Reload relies on this so that Init can run again without double
		/// subscriptions.
		/// </summary>
		void Disconnect()
		{
			Children.Clear();
			mPanel.Children.Clear();
			mStatus.Items.Clear();
			mBar.PUnwatch(Action);
			if (mEditor != null)
			{
				mEditor.OnMouseDown2 -= OnPtChanged;
				mEditor.OnMouseMove2 -= OnPtChanged;
			}
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Disconnect();
		}

		/// <summary>
		/// Left and Right move the active cursor by one sample; nothing moves when no trace is
		/// loaded.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (mTrace != null)
			switch (e.Key)
			{
				case Key.Left: Position--; break;
				case Key.Right: Position++; break;
			}
			base.OnPreviewKeyDown(e);
		}

		public void Reload(string fileName)
		{
			Disconnect();
			Init(fileName);
		}

		void CreateUI()
		{
			if (mEditor == null)
				return;

			int n = mTrace.Count;
			mTitle = new TextBlock[n];
			mLine1 = new TextBlock[n];
			mLine2 = new TextBlock[n];
			mTime = new TextBlock();
			mMax = new TextBlock[n];

			var style = new Style(typeof(TextBlock));
			style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
			style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 11.0));

			var style2 = new Style(typeof(Separator));
			style2.Setters.Add(new Setter(Control.BackgroundProperty, RBrushes.Color160));
			{
				// Title Line -------------------
				var p = new StackPanel { Orientation = Orientation.Vertical };
				p.Resources.Add(style, style);
				p.Add(new TextBlock { Text = "Name", HorizontalAlignment = HorizontalAlignment.Center, Style = style });

				for (int i = 0; i < n; i++)
				{
					// A field without its own color falls back to the palette entry at its index.
					var color = mTrace.Colors[i];
					if (color.IsNil)
						color = TraceParser.sColors[i % TraceParser.sColors.Length];
					var brush = new SolidColorBrush(color.ToColor());
					// A frozen brush cannot change, so WPF can share it cheaply.
					brush.Freeze();
					p.Add(mTitle[i] = new TextBlock { Style = style, Foreground = brush });
				}
				mStatus.Items.Add(p);
				mStatus.Items.Add(new Separator { Style = style2 });
			}
			{
				// Line 1  -------------------
				var p = new StackPanel { Orientation = Orientation.Vertical };
				p.Add(new TextBlock { Text = "Line 1", Style = style, HorizontalAlignment = HorizontalAlignment.Center });
				for (int i = 0; i < n; i++)
					p.Add(mLine1[i] = new TextBlock { Style = style });
				mStatus.Items.Add(p);
				mStatus.Items.Add(new Separator { Style = style2 });
			}
			{
				// Line 2
				var p = new StackPanel { Orientation = Orientation.Vertical };
				p.Add(new TextBlock { Text = "Line 2", Style = style, HorizontalAlignment = HorizontalAlignment.Center });
				for (int i = 0; i < n; i++)
					p.Add(mLine2[i] = new TextBlock { Style = style });
				mStatus.Items.Add(p);
				mStatus.Items.Add(new Separator { Style = style2 });
			}
			{
				// Max
				var p = new StackPanel { Orientation = Orientation.Vertical };
				p.Add(new TextBlock { Text = "Max", HorizontalAlignment = HorizontalAlignment.Center, Style = style });
				for (int i = 0; i < n; i++)
					p.Add(mMax[i] = new TextBlock { Style = style });
				mStatus.Items.Add(p);
				mStatus.Items.Add(new Separator { Style = style2 });
			}
			{
				// Time  
				var p = new StackPanel { Orientation = Orientation.Vertical };
				var p2 = new StackPanel { Orientation = Orientation.Horizontal };
				p2.Add(new TextBlock { Text = "Time   ", VerticalAlignment = VerticalAlignment.Center, Style = style });
				mTime = new TextBlock { Style = style };
				// Passes this dialog as the ILEDStatusInfo source, so the panel draws from
				// GetStatus and GetRowHeader. It gets 8 columns on hybrid machines and 6
				// otherwise.
				mBWPanel = new BitWisePanel(this, ["Digital Input", "Digital Ouput", X(ETKind.Status)], Parameters.IsHybridMC ? 8 : 6) { CX = 85 };
				p2.Add(mTime);
				p.Add(p2);
				p.Add(mBWPanel);
				mStatus.Items.Add(p);
			}
			for (int i = 0; i < mTrace.Count; i++)
				mTitle[i].Text = mTrace.Names[i];
			InvalidateMeasure();
		}

		/// <summary>
		/// Redraws both cursor lines across the editor's full Y range. It then refreshes each
		/// field's values at the two cursors, its maximum, and the absolute time difference between
		/// the cursors.
		/// </summary>
		void UpdateStatus()
		{
			if (mEditor == null)
				return;

			int n = mTrace.Count;
			mEditor.ClearExtra();
			mEditor.AddExtra(Pline.MakeLine(new Point2(mTrace.Position, mEditor.Bound.YMin),
											new Point2(mTrace.Position, mEditor.Bound.YMax)), TimeLineClr);
			mEditor.AddExtra(Pline.MakeLine(new Point2(mTrace.Position2, mEditor.Bound.YMin),
										new Point2(mTrace.Position2, mEditor.Bound.YMax)), TimeLineClr);
			mEditor.Redraw();
			mTime.Text = Math.Abs(mTrace.TimePos2 - mTrace.TimePos).ToS(3) + " ms";
			var p = mTrace.Positions;
			var p2 = mTrace.Positions2;

			for (int i = 0; i < n; i++)
			{
				var v1 = p[i].Y;
				var v2 = p2[i].Y;
				var v3 = mTrace.Plines[i].Bound.YMax;
				// Reversed fields were mirrored when parsed, so their values are shown as
				// magnitudes and their maximum is the negated YMin. For example, a bound of -50..0
				// shows Max 50.
				if (mTrace.IsReversed(i))
				{
					v1 = Math.Abs(v1);
					v2 = Math.Abs(v2);
					v3 = -mTrace.Plines[i].Bound.YMin;
				}

				mLine1[i].Text = v1.ToS(3);
				mLine2[i].Text = v2.ToS(3);
				mMax[i].Text = v3.ToS(3);
			}
			mBWPanel.InvalidateVisual();
		}

		/// <summary>
		/// The mouse X in drawing units is the sample index; it is truncated to an int and moves
		/// the active cursor.
		/// </summary>
		void OnPtChanged(Point2 pt) => Position = (int)pt.X;

		/// <summary>
		/// Dispatches on the toolbar command that was last clicked.
		/// </summary>
		void Action(Object o, ERAProp prop)
		{
			switch (mBar.ClickedCmd)
			{
				case ECmd.Done: Close(); break;
				case ECmd.Save:
					{
						var dlg = new FileOpenDlg(X(391), sSaveTraceFolder, "", true);
						if (dlg.ShowDialog() == true)
						{
							try
							{
								// Copies the raw .dat file into the chosen folder under the
								// current sName, replacing any file of that name. The folder is
								// remembered only after the copy succeeds.
								var fileName = Path.ChangeExtension(Path.Combine(dlg.SelectedFolder, sName), "dat");
								File.Copy(mFileName, fileName, true);
								sSaveTraceFolder = dlg.SelectedFolder;
								TitleName = Path.GetFileNameWithoutExtension(RA.GenerateNextFilename(fileName, "").Item1);
								Toast.Error(string.Format(X(392), fileName));
							}
							catch { Toast.Error(X(393)); }
						}
					}
					break;
				case ECmd.SaveCSV:
					{
						var dlg = new FileOpenDlg(X(394), sSaveCSVFolder, "", true);
						if (dlg.ShowDialog() == true)
						{
							try
							{
								var fileName = Path.ChangeExtension(Path.Combine(dlg.SelectedFolder, sName), "csv");
								// The whole CSV text is written as a single line entry.
								File.WriteAllLines(fileName, new[] { mTrace.ToCSV() });
								sSaveCSVFolder = dlg.SelectedFolder;
								Toast.Error(string.Format(X(392), fileName));
							}
							catch { Toast.Error(X(395)); }
						}
					}
					break;

				case ECmd.Open:
					{
						var dlg = new FileOpenDlg(X(396), sOpenTraceFolder, "*.dat");
						if (dlg.ShowDialog() == true)
						{
							try
							{
								var fileName = dlg.SelectedFile;
								// The folder is remembered before Reload, so it is kept even if
								// Reload throws and the error toast appears.
								sOpenTraceFolder = Path.GetDirectoryName(fileName);
								Reload(fileName);
							}
							catch { Toast.Error(X(397)); }
						}
					}
					break;

				case ECmd.Settings:
					// The static settings change only when the dialog is accepted.
					var dlg2 = new TraceSettings(this, mPgm, sName, sBaseName, sAutoSaveTrace, sAutoSaveFolder);
					if (dlg2.ShowDialog() == true)
					{
						TitleName = dlg2.FileName;
						sBaseName = dlg2.BaseFileName;
						sAutoSaveTrace = dlg2.AutoSaveTrace;
						sAutoSaveFolder = dlg2.AutoSaveFolder;
						HomePage.AttachOrDetachSaveTrace();
					}
					break;

				// Line1 and Line2 act as a pair of exclusive toggles; mLineInPos1 decides which
				// cursor Position, the arrow keys and the mouse move.
				case ECmd.Line1:
					mBar.ClearModal(ECmd.Line2);
					mBar.SetModal(ECmd.Line1);
					mLineInPos1 = true;
					break;
				case ECmd.Line2:
					mBar.ClearModal(ECmd.Line1);
					mBar.SetModal(ECmd.Line2);
					mLineInPos1 = false;
					break;
			}
		}

		/// <summary>
		/// DockPanel docks children in the order they are added, and the last one fills the
		/// remaining space. The title, toolbar, border and status bar therefore go in before the
		/// editor.
		/// </summary>
		void AddUI()
		{
			Children.Add(mPanel);

			// Title
			mTitlePanel = new DockPanel { LastChildFill = false };
			RefreshTitle();
			mPanel.Add(mTitlePanel, Dock.Top);
			mPanel.Add(new RLine(0, 0, Width, 0, RPens.Separator), Dock.Top);

			// Tool bar
			mPanel.Add(mBar, Dock.Right);
			mBar.AvailableHeight = UILib.ScreenSize.Item2 - 62;
			mBar.Splits = new[] { 4, 7 };
			mBar.Cmds = new[] { ECmd.Save, ECmd.SaveCSV, ECmd.Open, ECmd.Settings, ECmd.None, ECmd.Line1, ECmd.Line2,
						ECmd.None, ECmd.None,ECmd.Done };
			mBar.SetModal(ECmd.Line1);
			mBar.PWatch(Action);
			mBar.Margin = new Thickness(RMisc.LeftGap, 5, RMisc.RightGap, 5);

			// border
			mPanel.Add(new RLine(0, 0, 0, Height, RPens.Separator), Dock.Right);

			mPanel.Add(mStatus, Dock.Bottom);

			// Chart controls are created only when the file parsed; otherwise mEditor stays null.
			if (LoadTrace())
			{
				// Chart
				mEditor = new DwgEditor(mPart.Dwg, false) { DontAllowZoomOut = true };
				mZoomPan = new RDWGViewChanger(mEditor, true);
				mPanel.Add(mZoomPan, Dock.Left);
				mPanel.Add(mEditor, Dock.Top);
			}
		}

		static RLabel GetTitle()
		{
			var name = X(398) + $"  •  {sName}";
			var title = new RLabel(name, double.NaN, double.NaN, UILib.BigFont, 25, TextAlignment.Left) { Margin = Geo.Thk(10, 10, 0, 0) };

			return title;
		}

		void RefreshTitle()
		{
			mTitlePanel.Children.Clear();
			mTitlePanel.Add(GetTitle(), Dock.Left);
		}

		bool LoadTrace()
		{
			try
			{
				// mTrace is assigned inside the expression, so it changes only when Process
				// returns.
				mPart = new Part { Dwg = (mTrace = new TraceParser(mFileName).Process()).Dwg };
				return true;
			}
			catch { Toast.Error(X(399)); return false; }
		}

		/// <summary>
		/// Computed once from the palette entry at the Time field's location; Nil marks it as not
		/// yet computed.
		/// </summary>
		Flux.API.Color32 TimeLineClr
		{
			get
			{
				if (mTimeLineClr.IsNil)
				{
					var n = TraceInfo.It[ETKind.Time].Location;
					mTimeLineClr = TraceParser.sColors[n % TraceParser.sColors.Length];
				}
				return mTimeLineClr;
			}
		}

		string TitleName
		{
			set
			{
				// Setting the same name does nothing, which avoids rebuilding the title.
				if (sName == value)
					return;
				sName = value;
				RefreshTitle();
			}
		}

		/// <summary>
		/// Reads and writes whichever cursor mLineInPos1 selects. The setter returns early when the
		/// value is unchanged, so a redraw happens only when the cursor really moves.
		/// </summary>
		int Position
		{
			get
			{
				if (!mLineInPos1)
					return mTrace.Position2;
				return mTrace.Position;
			}
			set
			{
				if (Position == value)
					return;

				if (mLineInPos1)
					mTrace.Position = value;
				else
					mTrace.Position2 = value;

				UpdateStatus();
			}
		}
	}
}
