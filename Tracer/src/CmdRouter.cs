/*
 * Wires WPF menu items and toolbar buttons to command handler methods found by reflection through
 * the CmdSink attribute. SetMainWindow walks the logical tree once and gives each tagged element a
 * RoutedCommand named after its tag, bound on a hidden button. When a command runs or is queried,
 * its name is looked up among methods of the focus element and its logical parents, and among
 * static methods of the assembly. Handler lookups are cached per type in static dictionaries
 * shared by all routers. Radio groups and keyboard shortcuts are collected during the same tree
 * walk and are used when commands are issued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Reflection;

namespace Tracer
{
    /// <summary>
    /// Holds per-window command state; SetMainWindow must be called before commands can resolve,
    /// since it sets the focus element where method lookup starts.
    /// </summary>
    public class CmdRouter
    {
        public CmdRouter ()
        {}

        /// <summary>
        /// Never shown on screen; it only carries the CommandBindings, and every wired element uses
        /// it as CommandTarget so all CanExecute and Executed routing ends in this router.
        /// </summary>
        private Button mDummy = new Button ();
        /// <summary>
        /// Tag to (target object, method) pairs that FindTarget and HasHandlerOrPredicate check
        /// before any reflection lookup.
        /// </summary>
        private Dictionary<String, Tuple<Object, MethodInfo>> mAnonymous = new Dictionary<String, Tuple<Object, MethodInfo>> ();
        private Dictionary<String, RoutedCommand> mCmds = new Dictionary<String, RoutedCommand> ();
        /// <summary>
        /// Maps a key plus modifier combination, parsed from a menu item's InputGestureText, to the
        /// command it fires from HandleKeyDown.
        /// </summary>
        private Dictionary<Tuple<Key, ModifierKeys>, RoutedCommand> mShortcuts = new Dictionary<Tuple<Key, ModifierKeys>, RoutedCommand> ();
        private Dictionary<string, MenuItem> mMenuItems = new Dictionary<string, MenuItem> ();
        private Dictionary<string, ButtonBase> mToolbarItems = new Dictionary<string, ButtonBase> ();
        /// <summary>
        /// Group name to the set of command tags in that group; SetCheck uses it to uncheck the
        /// other members.
        /// </summary>
        private Dictionary<string, HashSet<string>> mRadioGroups = new Dictionary<string, HashSet<string>> ();

        /// <summary>
        /// Built lazily by StaticHandlers; null until first use.
        /// </summary>
        private static Dictionary<String, MethodInfo> sStaticHandlers;

        /// <summary>
        /// Per element type, the tags for which that type has a handler (or Both) method; filled on
        /// first sight of a type and never refreshed.
        /// </summary>
        private static Dictionary<Type, HashSet<String>> sHandlersByType = new Dictionary<Type, HashSet<String>> ();
        private static Dictionary<Type, HashSet<String>> sPredicatesByType = new Dictionary<Type, HashSet<String>> ();

        /// <summary>
        /// Start of the logical-tree walk for method lookup; each parent up to the root is also
        /// searched.
        /// </summary>
        private FrameworkElement mFocus;
        private FrameworkElement mDefaultFocus;

        /// <summary>
        /// Recursive: the first call gets the root, so the root becomes both default focus and
        /// current focus, and the later recursive calls leave those unchanged.
        /// </summary>
        public void SetMainWindow (FrameworkElement elem)
        {
            if (mDefaultFocus is null) mDefaultFocus = elem;
            if (mFocus is null) SetFocus (elem);

            elem.KeyDown += HandleKeyDown;

            ICommandSource src = elem as ICommandSource;
            String tag = elem.Tag as String;

            // A tag may hold a radio group in brackets, for example "Grid[view]" puts command
            // "Grid" into group "view"; the bracket part is cut out before the tag is used as the
            // command name.
            if (!String.IsNullOrEmpty (tag)) {
                // Check if we should be able to handle radio buttons
                int ix1 = tag.IndexOf ('['), ix2 = tag.IndexOf (']');
                if (ix1 != -1 && ix2 > ix1) {
                    var n = tag.Substring (ix1 + 1, ix2 - ix1 - 1);
                    tag = tag.Substring (0, ix1) + tag.Substring (ix2 + 1, tag.Length - ix2 - 1);

                    HashSet<String> hsName2Cmd;
                    if (!mRadioGroups.TryGetValue (n, out hsName2Cmd))
                        mRadioGroups.Add (n, hsName2Cmd = new HashSet<string> ());
                    hsName2Cmd.Add (tag);
                }

                // check if command already exists
                RoutedCommand cmd;
                // Elements sharing a tag, such as a menu item and a toolbar button, get the same
                // RoutedCommand, so both follow the same CanExecute state.
                if (!mCmds.TryGetValue (tag, out cmd)) {
                    cmd = new RoutedCommand (tag, typeof (CmdRouter));
                    // One binding per command name; without this, routing to mDummy would find no
                    // handler and the element would stay disabled.
                    mDummy.CommandBindings.Add (
                        new CommandBinding (cmd, CmdExecute, CmdCanExecute));

                    mCmds.Add (tag, cmd);
                }

                switch (src) {
                case MenuItem mi:
                    mi.Command = cmd;
                    mi.CommandTarget = mDummy;
                    mMenuItems[tag] = mi;

                    // "Ctrl+S" parses to (Key.S, ModifierKeys.Control); text the converter yields
                    // no KeyGesture for is ignored, and a later menu item with the same gesture
                    // replaces the earlier mapping.
                    if (!String.IsNullOrEmpty (mi.InputGestureText)) {
                        var converter = new KeyGestureConverter ();
                        var kg = converter.ConvertFromString (mi.InputGestureText) as KeyGesture;
                        if (kg != null)
                            mShortcuts[new Tuple<Key, ModifierKeys> (kg.Key, kg.Modifiers)] = cmd;
                    }
                    break;

                case ButtonBase bb:
                    bb.Command = cmd;
                    bb.CommandTarget = mDummy;
                    mToolbarItems[tag] = bb;
                    break;
                }
            }

            // Only FrameworkElement children are visited, so content that is not a
            // FrameworkElement is skipped along with anything below it.
            foreach (var child in LogicalTreeHelper.GetChildren (elem).OfType<FrameworkElement> ())
                SetMainWindow (child);
        }

        /// <summary>
        /// Runs the handler if one is found, then marks the tag checked if it belongs to any radio
        /// group; the check happens even when no handler exists.
        /// </summary>
        public void IssueCmd (String tag)
        {
            // First execute whatever needs to be done..
            InvokeHandlerOrPredicate (tag, FuncType.Handler);

            if (mRadioGroups.Values.Any (a => a.Contains (tag)))
                SetCheck (tag);
        }

        /// <summary>
        /// Only ToggleButton toolbar items take a check state; other ButtonBase items are left
        /// alone.
        /// </summary>
        public void SetCheck (String tag, bool iCheck = true)
        {
            // set self checked
            MenuItem mi;
            if (mMenuItems.TryGetValue (tag, out mi))
                mi.IsChecked = iCheck;

            ButtonBase bb;
            ToggleButton tb;
            if (mToolbarItems.TryGetValue (tag, out bb) && (tb = bb as ToggleButton) != null)
                tb.IsChecked = iCheck;

            // if radio group, reset other items in group
            ToggleButton tb2 = default;
            // A tag in several groups resets the members of each group; members are always set
            // unchecked, whatever iCheck is.
            foreach (var a in mRadioGroups.Values) {
                if (a.Contains (tag)) {
                    foreach (var n in a) {
                        if (n == tag) continue;
                        if (mMenuItems.TryGetValue (n, out mi)) mi.IsChecked = false;
                        if (mToolbarItems.TryGetValue (n, out bb) &&
                            (tb2 = bb as ToggleButton) != null)
                            tb2.IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// On first access, scans every type in this assembly for static methods with CmdSink tags;
        /// a tag listed twice keeps the method seen last.
        /// </summary>
        private static Dictionary<string, MethodInfo> StaticHandlers {
            get {
                if (sStaticHandlers == null) {
                    var attrType = typeof (CmdSinkAttribute);

                    sStaticHandlers = new Dictionary<string, MethodInfo> ();
                    foreach (var a in typeof (CmdRouter).Assembly.GetTypes ()) {
                        if (a.HasAttribute<CmdSinkAttribute> ())
                            continue;
                        foreach (var mi in a.GetMethods (BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                            foreach (CmdSinkAttribute csa in mi.GetCustomAttributes (attrType, false).OfType<CmdSinkAttribute> ()) {
                                foreach (var tag in csa.CmdTag)
                                    sStaticHandlers[tag] = mi;
                            }
                        }
                    }
                }
                return sStaticHandlers;
            }
        }

        /// <summary>
        /// Classifies a method by signature: void() or void(string) is a Handler, bool() or
        /// bool(string) a Predicate, bool(bool) or bool(string, bool) Both, anything else Unknown.
        /// </summary>
        private static FuncType GetFuncType (MethodInfo mi)
        {
            var ps = mi.GetParameters ();
            if (mi.ReturnType == typeof (void)) {
                if (ps.Length == 0)
                    return FuncType.Handler;
                else if (ps.Length == 1 && ps[0].ParameterType == typeof (String))
                    return FuncType.Handler;
            } else if (mi.ReturnType == typeof (bool)) {
                if (ps.Length == 0)
                    return FuncType.Predicate;
                else if (ps.Length == 1) {
                    if (ps[0].ParameterType == typeof (String))
                        return FuncType.Predicate;
                    else if (ps[0].ParameterType == typeof (bool))
                        return FuncType.Both;
                    return FuncType.Unknown;
                } else if (ps.Length == 2) {
                    if (ps[0].ParameterType != typeof (String))
                        return FuncType.Unknown;
                    else if (ps[1].ParameterType != typeof (bool))
                        return FuncType.Unknown;
                    return FuncType.Both;
                }
            }
            return FuncType.Unknown;
        }

        /// <summary>
        /// Answers only whether a method exists for the tag, without invoking it; CanExecute calls
        /// it before InvokeHandlerOrPredicate.
        /// </summary>
        private bool HasHandlerOrPredicate (String tag, FuncType ftype)
        {
            // Entries in mAnonymous count only as handlers, never as predicates.
            if (ftype == FuncType.Handler && mAnonymous.ContainsKey (tag))
                return true;

            var dict = ftype == FuncType.Handler ? sHandlersByType : sPredicatesByType;

            {
                MethodInfo mi;
                // Static methods need an exact kind match here; a Both-shaped static method does
                // not count.
                if (StaticHandlers.TryGetValue (tag, out mi) && ftype == GetFuncType (mi))
                    return true;
            }

            for (DependencyObject i = mFocus; i != null; i = LogicalTreeHelper.GetParent (i)) {
                var type = i.GetType ();
                HashSet<String> hs;
                // First time a type is met, its methods are scanned and the tags of matching kind
                // are stored, so later queries on that type are a set lookup.
                if (!dict.TryGetValue (type, out hs)) {
                    dict.Add (type, hs = new HashSet<string> ());
                    foreach (var mi in i.GetType ().GetMethods (
                                 BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                        var ft = GetFuncType (mi);
                        if (ft != ftype && ft != FuncType.Both) continue;

                        foreach (CmdSinkAttribute csa in mi.GetCustomAttributes
                                     (typeof (CmdSinkAttribute), false).OfType<CmdSinkAttribute> ()) {
                            foreach (var s in csa.CmdTag)
                                hs.Add (s);
                        }
                    }
                }
                if (hs.Contains (tag))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the predicate's bool for Predicate lookups; for Handler lookups returns true
        /// whenever a target was found, whatever the method returned.
        /// </summary>
        private bool InvokeHandlerOrPredicate (string tag, FuncType ftype)
        {
            Tuple<object, MethodInfo> ptr;
            if (FindTarget (tag, out ptr, ftype)) {
                MethodInfo mi = ptr.Item2;
                var ps = mi.GetParameters ();
                object rc = false;

                // Arguments follow GetFuncType's signatures: the string slot receives the tag, and
                // the bool slot receives true when executing and false when only querying; for
                // example, a bool Zoom(string t, bool run) tagged "ZoomIn" gets ("ZoomIn", false)
                // from CanExecute and ("ZoomIn", true) from IssueCmd.
                switch (ps.Length) {
                case 0:
                    rc = mi.Invoke (ptr.Item1, null);
                    break;

                case 1:
                    if (ps[0].ParameterType == typeof (String))
                        rc = mi.Invoke (ptr.Item1, new object[] { tag });
                    else
                        rc = mi.Invoke (ptr.Item1, new object[] { ftype == FuncType.Handler });
                    break;

                case 2:
                    rc = mi.Invoke (ptr.Item1, new object[] { tag, ftype == FuncType.Handler });
                    break;
                }

                if (ftype == FuncType.Predicate)
                    return (bool)rc;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Search order is mAnonymous, then the focus element and each logical parent (nearest
        /// wins), then static methods; the first match is returned.
        /// </summary>
        private bool FindTarget (String tag, out Tuple<Object, MethodInfo> mptr, FuncType ftype)
        {
            if (mAnonymous.TryGetValue (tag, out mptr))
                return true;

            // Reflection runs on every call here, unlike HasHandlerOrPredicate, which uses the
            // per-type caches.
            for (DependencyObject i = mFocus; i != null; i = LogicalTreeHelper.GetParent (i)) {
                foreach (var m in i.GetType ().GetMethods (
                             BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)) {
                    var fti = GetFuncType (m);
                    if (fti != ftype && fti != FuncType.Both) continue;

                    foreach (CmdSinkAttribute csa in m.GetCustomAttributes (typeof (CmdSinkAttribute), false).OfType<CmdSinkAttribute> ()) {
                        if (csa.CmdTag.Contains (tag)) {
                            mptr = new Tuple<object, MethodInfo> (i, m);
                            return true;
                        }
                    }
                }
            }

            {
                MethodInfo mi;
                if (StaticHandlers.TryGetValue (tag, out mi) && ftype == GetFuncType (mi)) {
                    // Null target object because the method is static.
                    mptr = new Tuple<object, MethodInfo> (null, mi);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keyboard.Modifiers is read at event time; a matching key is marked handled even when the
        /// command cannot execute, so it is not passed on.
        /// </summary>
        private void HandleKeyDown (object sender, KeyEventArgs e)
        {
            if (mShortcuts.TryGetValue (new Tuple<Key, ModifierKeys> (e.Key, Keyboard.Modifiers), out RoutedCommand cmd)) {
                if (this.CanExecute (cmd))
                    IssueCmd (cmd.Name);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The command's Name is the element tag it was created from in SetMainWindow.
        /// </summary>
        private void CmdExecute (Object src, ExecutedRoutedEventArgs args)
        {
            if (args.Command is RoutedCommand cmd)
                IssueCmd (cmd.Name);
        }

        private void CmdCanExecute (Object src, CanExecuteRoutedEventArgs args)
            => args.CanExecute = this.CanExecute (args.Command as RoutedCommand);

        /// <summary>
        /// A predicate, if present, decides; otherwise the command is enabled exactly when a
        /// handler exists, and a null command is never enabled.
        /// </summary>
        private bool CanExecute (RoutedCommand rc)
        {
            bool canExec = false;
            if (rc != null) {
                if (HasHandlerOrPredicate (rc.Name, FuncType.Predicate))
                    canExec = InvokeHandlerOrPredicate (rc.Name, FuncType.Predicate);
                else if (HasHandlerOrPredicate (rc.Name, FuncType.Handler))
                    canExec = true;
            }
            return canExec;
        }

        /// <summary>
        /// A null element falls back to the root passed to the first SetMainWindow call.
        /// </summary>
        private void SetFocus (FrameworkElement elem) => mFocus = elem ?? mDefaultFocus;

    }

}
