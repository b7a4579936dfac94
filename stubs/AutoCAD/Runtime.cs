/*
 * Stand-in of the CAD host's runtime namespace: the command attribute and flags, the extension
 * application interface, the host's exception and the class descriptor of database objects.
 * It is a plain stand-in of the host program, not the host's code.
 */
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoTileMode = 32, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; private set; }
        public CommandFlags Flags { get; private set; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>What the host throws when an operation on the drawing is refused.</summary>
    public class Exception : System.Exception
    {
        public Exception(string status) : base(status) { }
    }

    public sealed class RXClass
    {
        internal RXClass(string dxf, string name) { DxfName = dxf; Name = name; }
        public string DxfName { get; private set; }
        public string Name { get; private set; }
    }
}
