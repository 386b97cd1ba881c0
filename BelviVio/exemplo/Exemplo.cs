using System;

namespace BelviVio
{
    /// <summary>
    /// Faz a parte do programa hospedeiro: mostra a animação de atualização
    /// e escreve o que Mostrar devolveu.
    /// Uso: BelviVio.Exemplo.exe app versaoNova versaoAntiga
    /// </summary>
    internal static class Exemplo
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: BelviVio.Exemplo.exe app versaoNova [versaoAntiga]");
                return 2;
            }
            Console.WriteLine(AnimacaoAtualizacao.Mostrar(args[0], args[1], args.Length > 2 ? args[2] : null));
            return 0;
        }
    }
}
