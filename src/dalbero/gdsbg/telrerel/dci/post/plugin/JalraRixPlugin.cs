using System;

namespace vs.com.dalbero.gdsbg.telrerel.dci.post.plugin
{
    /// <summary>
    /// One JalraRix module: the assembly (AssemblyName in the folder CodeBase) and the class that
    /// Arguments names.
    /// </summary>
    public class JalraRixPlugin
    {
        public String AssemblyName { get; private set; }
        public String Arguments { get; private set; }
        public String CodeBase { get; private set; }

        public JalraRixPlugin(String sAssemblyName, String sArguments, String sCodeBase)
        {
            AssemblyName = sAssemblyName;
            Arguments = sArguments;
            CodeBase = sCodeBase;
        }
    }
}
