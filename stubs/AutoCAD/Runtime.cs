// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime), written from the plug-in's calls: command attributes and the extension-application contract the host reads.
namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 2,
        Session = 0x200000,
    }

    /// <summary>Marks a static or instance method as the command <see cref="GlobalName"/>; the host finds it by reflection.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Marks a method the host calls for the LISP form <c>(GlobalName ...)</c>; it takes a ResultBuffer of the arguments.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Started by the host once after the plug-in loads (Initialize) and before the host ends (Terminate).</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Runtime class description of a database object.</summary>
    public sealed class RXClass
    {
        public RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }
}
