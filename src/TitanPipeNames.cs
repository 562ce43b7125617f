namespace MiroDex.Inject
{
    internal static class TitanPipeNames
    {
        public static string ForProcess(int pid) => string.Format("MiroDex.TitanIpc.{0}", pid);
    }
}
