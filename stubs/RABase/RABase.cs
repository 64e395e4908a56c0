// Stand-in for RABase (outside library): Library.Init, which readies the library for the kind of program using it, and
// RDefs.SetZIndex, which hands on to WPF's Panel.SetZIndex.
using System.Windows;
using System.Windows.Controls;

namespace RABase;

/// <summary>Kinds of program that use the library.</summary>
public enum ELib { HMI }

public static class Library
{
    /// <summary>The stand-in holds nothing that needs readying.</summary>
    public static void Init(ELib kind)
    {
    }
}

public static class RDefs
{
    public static void SetZIndex(UIElement element, int zIndex) => Panel.SetZIndex(element, zIndex);
}
