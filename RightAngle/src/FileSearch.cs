/*
 * Searches a directory tree on a background task for files matching a pattern built from a search
 * text and each spec. Matches go into a list that is locked on every access. StartSearch resets
 * the state, enables a 333 ms timer that fires Searching to watchers while the task runs, and
 * chains StopSearch to the task's end. StopSearch disables the timer and fires SearchCompleted.
 * When RALib.PraxisLink is set, matches come from RALib.PgmSrc.Search instead of the file system
 * and no directories are walked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RightAngle
{
	internal class FileSearch : INotifyRAPropChanged
	{
		public FileSearch(string[] specs)
		{
			mSpecs = specs;
			mSearchTimer.Elapsed += OnSearchTimerElapsed;
		}

		/// <summary>A copy of the files found so far: the search thread goes on adding to its own list.</summary>
		public List<string> Files { get { lock (mFiles) return [.. mFiles]; } }

		public int SearchedDirCount => mSearchedDirCount;

		public string SearchText => mSearchText;

		/// <summary>
		/// Returns false without changing anything while a search is running, which lasts until
		/// StopSearch clears mSearchTask, or when the text is blank.
		/// </summary>
		public bool StartSearch(string dir, string searchText)
		{
			if (mSearchTask != null || searchText.IsBlank())
				return false;

			mFiles.Clear();
			mSearchText = searchText;
			mSearchTimer.Enabled = true;
			mSearchedDirCount = 0;
			mCancelSearch = false;
			mSearchTask = Task.Factory.StartNew(() => RecursiveSearch(dir, mSearchText));
			// When the search ends on its own, this continuation runs StopSearch, so
			// SearchCompleted is fired without any caller having to stop it.
			mSearchTask.ContinueWith(_ => StopSearch());
			return true;
		}

		/// <summary>
		/// Sets the cancel flag, which the recursion checks after each file and each subdirectory,
		/// then blocks until the task returns; does nothing when no search is running.
		/// </summary>
		public void StopSearch()
		{
			if (mSearchTask == null)
				return;

			mSearchTimer.Enabled = false;
			mCancelSearch = true;
			mSearchTask.Wait();
			mSearchTask = null;
			PFire(ERAProp.SearchCompleted);
		}

		private void OnSearchTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Skips a tick while the previous tick's handlers are still running, since Elapsed is
			// raised on pool threads whose calls can overlap.
			if (mChanging)
				return;

			mChanging = true;
			PFire(ERAProp.Searching);
			mChanging = false;
		}

		private void RecursiveSearch(string dir, string searchText)
		{
			// Counts every directory entered, including ones whose listing then fails.
			mSearchedDirCount++;

			try
			{
				if (RALib.PraxisLink)
				{
					var lFiles = RALib.PgmSrc.Search(searchText);
					lock (mFiles) lFiles?.ForEach(x => mFiles.Add(x));
					return;
				}
				foreach (string spec in mSpecs)
				{
					// For example, text "part" with spec "*.cs" gives the pattern "*part*.cs".
					var lspec = "*" + searchText + spec;
					foreach (var f in Directory.EnumerateFiles(dir, lspec, SearchOption.TopDirectoryOnly))
					{
						// Paths containing "_tmp_" are left out, but the cancel check still runs
						// for them.
						if (!f.Contains("_tmp_"))
							lock (mFiles) mFiles.Add(f);
						if (mCancelSearch)
							return;
					}
				}
			}
			catch (Exception ex)
			{
				// A failing listing is reported, and the subdirectories below are still tried.
				RA.OutL(ex.Message);
			}

			try
			{
				foreach (var d in Directory.EnumerateDirectories(dir))
				{
					// Depth-first: each subdirectory is searched fully before the next, and a
					// cancel seen inside it stops the walk at this level too.
					RecursiveSearch(d, searchText);
					if (mCancelSearch)
						return;
				}
			}
			catch (Exception ex)
			{
				RA.OutL(ex.Message);
			}
		}

		#region Property changed event logic
		public void PWatch(RAPropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
			RA.PWatch(ref mPropChangedHandler, handler, file, line);

		public void PUnwatch(RAPropChangedHandler handler) =>
			RA.PUnwatch(ref mPropChangedHandler, handler);

		public void PFire(ERAProp prop) =>
			mPropChangedHandler?.Fire(this, prop);

		#endregion

		private int mSearchedDirCount;

		private readonly List<string> mFiles = new();
		private string mSearchText;
		private readonly Timer mSearchTimer = new() { Interval = 333 };
		private bool mChanging;
		private RAPropChangedHandler mPropChangedHandler;
		private readonly string[] mSpecs;

		private bool mCancelSearch;
		private Task mSearchTask;
	}
}
