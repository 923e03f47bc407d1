/*
 * Stand-in for AutoCAD's runtime services (Autodesk.AutoCAD.Runtime): the command and Lisp
 * function attributes a host reads, the exception type, and the dynamic linker that loads
 * ObjectARX modules. The one module it knows is the hidden-line engine AsdkHlrApi24.dbx, whose
 * managed stand-in (HiddenLineEngine) it registers with the native projection bridge.
 */
using System;
using System.IO;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { InvalidInput = 5, NullObjectId = 10, KeyNotFound = 24, WasErased = 84, FileNotFound = 90, DuplicateRecordName = 104, LoadFailed = 130 }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public sealed class DynamicLinker
    {
        internal DynamicLinker() { }

        /// <summary>
        /// Loads an ObjectARX module. The stand-in knows one module, the hidden-line engine; any
        /// other name, or a missing file, fails as a module that cannot load.
        /// </summary>
        public bool LoadModule(string fileName, bool printErrors, bool loadAsApp)
        {
            if (!File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound, "Module not found: " + fileName);
            if (!string.Equals(Path.GetFileName(fileName), "AsdkHlrApi24.dbx", StringComparison.OrdinalIgnoreCase))
                throw new Exception(ErrorStatus.LoadFailed, "The stand-in cannot load " + Path.GetFileName(fileName) + ".");
            DatabaseServices.HiddenLineEngine.Register();
            return true;
        }
    }
}
