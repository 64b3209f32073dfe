namespace Drarotro.Hesiod.Core.Factory
{
    public sealed class FactoryUtils
    {
        public static void SplitType(string typeValue, out string typeName, out string assemblyName)
        {
            //O type do forecast vem da base de dados em formato namespace.publicclassname,dllname
            int pos = typeValue.IndexOf(",");
            // Splits at the first comma, so "Ns.Class,Asm" gives "Ns.Class" and "Asm". Input with
            // no comma throws ArgumentOutOfRangeException.
            typeName = typeValue.Substring(0, pos);
            assemblyName = typeValue.Substring(pos + 1);
        }
    }
}
