/*
 * Holds a relative DLL path, with a Windows backslash separator, as a const that is compiled into
 * every caller.
 */
namespace PelsaRel.Constantes
{
    public static class DllFuncoes
    {
        public const string Diretorio = @"DllFuncoes\DLLFuncoesService.dll";
    }
}
