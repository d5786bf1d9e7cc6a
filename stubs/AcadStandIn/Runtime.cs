// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): command attributes, the extension-application
// interface and the API exception. AutoCAD cannot run here; this is not Autodesk's code.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("accoreconsole")]

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// ErrorStatus and CommandFlags hold only some of AutoCAD's members, so code naming any other
    /// member will not build against this stub.
    /// </summary>
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoHistory = 8, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        { GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { OK = 0, InvalidInput, NotApplicable, KeyNotFound, DuplicateKey, WasErased, NullObjectId, InvalidIndex, NotInDatabase, OutOfRange, DegenerateGeometry, FileNotFound, RegAppIdNotFound, DuplicateRecordName, NotThatKindOfClass }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
    }
}
