using System;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Scripting
{
    /// <summary>
    /// Compiles a script's C# source at run time against the program's own assembly.
    /// </summary>
    public class ScriptEngine
    {
        public string ScriptSource = "";
        private string ExePath;

        public ScriptEngine(string exePath)
        {
            ExePath = exePath;
        }

        /// <summary>
        /// A new instance of the source's class that implements IScript, or null when the source
        /// has errors (they are in Results).
        /// </summary>
        public IScript CompileScript(out CompilerResults Results)
        {
            CompilerParameters options = new CompilerParameters(new string[] {
                ExePath, "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "System.Xml.dll" });
            options.GenerateInMemory = true;
            Results = new CSharpCodeProvider().CompileAssemblyFromSource(options, ScriptSource);
            if (Results.Errors.HasErrors)
                return null;
            foreach (Type type in Results.CompiledAssembly.GetTypes())
                if (typeof(IScript).IsAssignableFrom(type) && !type.IsAbstract)
                    return (IScript)Activator.CreateInstance(type);
            return null;
        }
    }
}
