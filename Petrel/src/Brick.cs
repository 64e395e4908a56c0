/*
 * Discovers, through reflection, classes marked with BrickAttribute in this assembly and in every
 * .dll and .exe beside it, and hands out instances of them by interface. The first access to Index
 * or SingleTonMap runs BuildIndex, which fills a multimap keyed by interface, moniker and rank
 * with entries naming the implementing class. GetAll filters that map by interface and optional
 * moniker, creates instances on demand, and returns them sorted by ascending rank. Singleton
 * entries share one instance per class through the second map, so a class registered under several
 * interfaces is created once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Petrel
{
    // Attribute used by assemblies (including libraries) to mark
    // types that explicitly implement a specific service (i.e. brick).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BrickAttribute : Attribute
    {
        /// <summary>
        /// Defaults: rank 1 and one shared instance per implementing class.
        /// </summary>
        public BrickAttribute()
        {
            Moniker = "";
            Rank = 1;
            Singleton = true;
        }

        public string Moniker { get; set; }
        /// <summary>
        /// Lower ranks come first in GetAll; equal ranks keep index order because the LINQ ordering
        /// is stable.
        /// </summary>
        public int Rank { get; set; }
        public bool Singleton { get; set; }
    }

    // Allows brick assemblies to inform clients of the class implementing
    // a specific interface
    public static class Brick
    {
        #region Attributes
        // Multimap is used to support grouping entries by a rank and moniker
        class Multimap<TKey, TValue> : Dictionary<TKey, List<TValue>>
        {
            /// <summary>
            /// Creates the list the first time a key is seen, so every key in the map holds a
            /// non-empty list.
            /// </summary>
            public void Add(TKey key, TValue value)
            {
                if( !this.ContainsKey(key))
                {
                    Add(key, new List<TValue>());
                }

                this[key].Add(value);
            }
        }

        /// <summary>
        /// One registration of a class; Value caches the created instance for singletons and stays
        /// null until GetAll first creates it.
        /// </summary>
        class IdxValue
        {
            public IdxValue(Type type, bool iSingleton)
            {
                TargetType = type;
                Singleton = iSingleton;
            }

            public object? Value { get; set; }

            public bool Singleton { get; init; }
            public Type TargetType { get; init; }
        }
        /// <summary>
        /// Registrations with equal interface, moniker and rank share one list in the index.
        /// </summary>
        struct IdxKey
        {
            public IdxKey(Type type, string moniker, int rank)
            {
                BrickType = type;
                Moniker = moniker;
                Rank = rank;
            }

            public Type BrickType { get; private set; }
            public string Moniker { get; private set; }
            public int Rank { get; set; }

            /// <summary>
            /// Weights moniker and rank by 29 and 41 so keys differing only in those fields usually
            /// hash apart.
            /// </summary>
            public override int GetHashCode()
            {
                return    BrickType.GetHashCode() 
                        + Moniker.GetHashCode() * 29 
                        + Rank.GetHashCode() * 41;
            }
        }
        #endregion
        #region Private members
        /// <summary>
        /// Guards against indexing an assembly twice, such as this library itself, which the
        /// directory scan finds again.
        /// </summary>
        private static readonly HashSet<Assembly> _processed = new();
        private static Multimap<IdxKey,IdxValue>? _index;
        private static Multimap<Type,IdxValue>? _singletonMap;
        #endregion
        #region "Public properties"
        public static bool Verbose { get; set; } = false;
        /// <summary>
        /// While true, BuildIndex leaves both maps empty and GetAll returns nothing; it must be set
        /// to false before the first lookup, since the index is built only once.
        /// </summary>
        public static bool DisableBrickMechanism { get; set; } = true;
        
        #endregion
        #region "Public methods"

        // Return all objects that implement T, ordered by rank from
        // lowest to highest.
        public static IEnumerable<T> GetAll<T>(string? moniker = null)
        {
            // Collects (rank, instance) pairs and sorts once at the end; a null moniker matches
            // every moniker.
            var rc = new List<(int,T)>();

            foreach( IdxKey key in Index.Keys)
            {
                if( moniker != null && key.Moniker != moniker)
                {
                    // Different moniker
                    continue;
                }

                if( key.BrickType != typeof(T))
                {
                    continue;
                }

                // A key's list may hold several classes; each yields its own instance.
                foreach( IdxValue value in Index[key])
                {
                    var target = (T?)value.Value;
                    // Non-singletons get a fresh instance on every call, singletons only while
                    // none is cached; a class without a public parameterless constructor makes
                    // CreateInstance throw out of GetAll.
                    if( value.Value == null || !value.Singleton)
                    {
                        // Create brick
                        var obj = Activator.CreateInstance(value.TargetType);
                        // A class whose instance is not T is skipped rather than failing the cast.
                        if( obj is not T)
                        {
                            continue;
                        }

                        target = (T?)obj;
                        // Stores the instance in every singleton entry of this class, so lookups
                        // through its other interfaces or registrations reuse it.
                        if( value.Singleton) 
                        {
                            // Keep a reference, only one instance is
                            // needed.
                            SingleTonMap![value.TargetType].ForEach(s=>s.Value=target);
                        }
                    }

                    rc.Add((key.Rank, target!));
                }
            }

            // Example: entries ranked 3, 1 and 2 come back in the order 1, 2, 3.
            return from a in rc orderby a.Item1 select a.Item2;
        }
        #endregion
        #region Methods
        static void BuildIndex()
        {
            // Both maps exist before the disable check, so afterwards the properties no longer
            // call BuildIndex.
            _index = new Multimap<IdxKey, IdxValue>();
            _singletonMap = new Multimap<Type,IdxValue>();
            if( DisableBrickMechanism)
            {
                return;
            }

            // This assembly is scanned first, then each .dll and .exe in its folder, top level
            // only.
            var assy = typeof(Brick).Assembly;
            ProcessAssembly(assy);

            // Process base names for all brick assemblies
            var patterns = new[] { "*.dll", "*.exe" };

            foreach (var pattern in patterns)
            {
                var loc = Path.GetDirectoryName(assy.Location);
                if( loc != null)
                {
                    var fileNames = Directory.EnumerateFiles(loc, pattern, SearchOption.TopDirectoryOnly);
                    foreach (var fileName in fileNames)
                    {
                        // A file that is not a loadable assembly, or whose types fail to load, is
                        // reported through Warn and skipped.
                        try
                        {
                            assy = Assembly.LoadFrom(fileName);
                            ProcessAssembly(assy);
                        }
                        catch( ReflectionTypeLoadException ex) 
                        {
                            // LoaderExceptions holds one entry per type that failed to load; null
                            // entries are skipped.
                            foreach( var e in ex.LoaderExceptions)
                            {
                                if( e != null)
                                {
                                    Warn(e.Message);
                                }
                            }
                            continue;
                        }
                        catch (Exception ex) 
                        {
                            Warn(ex.Message);
                            continue; 
                        }
                    }
                }
            }
        }

        // Gathers all interface names and installs them in a map
        // (assembly, type, interface, moniker, rank)
        static void ProcessAssembly(Assembly assy)
        {
            // Change will be visible to all (modifies static field)
            if( !_processed.Add(assy))
            {
                return; // Already seen
            }

            if( Verbose) {
                Console.WriteLine("Processing assembly: {0}", assy.GetName().Name);
            }
            foreach (var type in assy.GetTypes())
            {
                // With inherit false, an attribute on a base class does not register its
                // subclasses.
                var attributes = type.GetCustomAttributes<BrickAttribute>(inherit: false);
                // Each attribute adds one entry per qualifying interface; two attributes on a
                // class with two interfaces give four index entries.
                foreach (var attr in attributes)
                {
                    // The attribute names no interface, so every interface the class implements or
                    // inherits is registered.
                    var interfaces = type.GetInterfaces();
                    foreach( var intf in interfaces)
                    {
                        if( intf.FullName == null) 
                        {
                            continue;
                        }
                        // Framework interfaces such as IDisposable are not indexed.
                        if( intf.FullName.StartsWith("System."))
                        {
                            continue;
                        }
                        
                        var key = new IdxKey(intf,attr.Moniker,attr.Rank);
                        var value = new IdxValue(type,attr.Singleton);

                        // Index from interface to type
                        _index!.Add(key, value);

                        if( attr.Singleton)
                        {
                            // Keep reference for all singletons
                            _singletonMap!.Add(type, value);
                        }
                    }
                } 
            }
        }

        // Write warning if verbosity is turned on - for debugging
        static void Warn(string fmt, params object[] args)
        {
            // Warnings are silent unless Verbose is on; the colour is reset so later output is
            // unaffected.
            if( Verbose)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(fmt, args);
                Console.ResetColor();
            }
        }
        #endregion
        #region Properties
        static Multimap<IdxKey,IdxValue> Index
        {
            get
            {
                // Built lazily on first access; BuildIndex also fills the singleton map.
                if( _index == null)
                {
                    BuildIndex();
                }

                return _index!;
            }
        }

        static Multimap<Type,IdxValue> SingleTonMap
        {
            get
            {
                if( _singletonMap == null)
                {
                    BuildIndex();
                }

                return _singletonMap!;
            }
        }
        #endregion
    }
}
