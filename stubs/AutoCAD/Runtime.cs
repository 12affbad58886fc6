// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime, .Colors, .Windows): the members AutoBeam calls, not Autodesk's code.
using System;
using System.Drawing;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The host calls Initialize when it loads the assembly, Terminate when it unloads it.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marks a method that the host runs when the user types GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        OK = 0
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByAci
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short colorIndex)
        {
            ColorMethod = method;
            ColorIndex = colorIndex;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod method, short colorIndex) => new Color(method, colorIndex);
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 1,
        Right = 2
    }

    /// <summary>A dockable palette. Its WPF content is kept but not shown: this stand-in has no window.</summary>
    public sealed class PaletteSet
    {
        public PaletteSet(string name)
        {
        }

        public Size Size { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool Visible { get; set; }

        public void AddVisual(string name, Visual control)
        {
        }
    }
}
