/*
 * Mutable value type that groups one file's identifiers, full name, directory, version, hash text
 * and contents held in an in-memory stream. The constructor only copies each argument into its
 * field.
 */
using System.IO;

namespace PelsaRel.Functions
{
    public struct InfoArquivo
    {
        public long Id;
        public long IdPrograma;
        public string NomeCompleto;
        public string Diretorio;
        public string Versao;
        public string HashArquivo;
        /// <summary>
        /// The stream is a reference, so copies of this struct share one MemoryStream, and
        /// disposing it through any copy affects all of them.
        /// </summary>
        public MemoryStream Arquivo;

        public InfoArquivo(long id, long idPrograma, string nomeCompleto, string diretorio, string versao, string hashArquivo, MemoryStream arquivo)
        {
            Id = id;
            IdPrograma = idPrograma;
            NomeCompleto = nomeCompleto;
            Diretorio = diretorio;
            Versao = versao;
            HashArquivo = hashArquivo;
            Arquivo = arquivo;
        }
    }
}
