/*
 * Runs the update module once from the console. A first argument of "sim" or "nao" only stores the
 * daily-check setting and exits. Otherwise it reports and clears an installer mark left by the
 * previous start. It then takes the published version either from the network, when checking is on
 * and due, or from the state file. If that version is newer, it downloads and checks the setup,
 * marks it as installing and schedules cleanup of the downloads. Expected failures from format,
 * network, mismatch or I/O errors end with exit code 1, and any other exception propagates.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

// Faz, na partida, o papel do programa a que o módulo de atualização pertence.
static class Programa
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && (args[0] == "sim" || args[0] == "nao"))
        {
            Atualizacao.VerificarSozinho = args[0] == "sim";
            Console.WriteLine("verificação diária: " + args[0]);
            return 0;
        }
        // The mark is cleared right after being reported, so each installer start is announced
        // only once.
        string instalando = Atualizacao.Instalando();
        if (instalando != null)
        {
            Console.WriteLine("instalador iniciado na partida anterior: " + instalando);
            Atualizacao.MarcarInstalando(null);
        }
        try
        {
            VersaoPublicada v;
            // HoraDeVerificar is evaluated only when automatic checking is on, because of the
            // short-circuit.
            if (Atualizacao.VerificarSozinho && Atualizacao.HoraDeVerificar())
            {
                Console.WriteLine("consultando " + Atualizacao.Url);
                v = Atualizacao.Consultar();
            }
            else
            {
                Console.WriteLine("sem consultar: último aviso do arquivo de estado");
                v = Atualizacao.UltimaConhecida();
            }
            if (v == null) { Console.WriteLine("nenhum aviso conhecido"); return 0; }
            bool nova = Atualizacao.MaisNova(v);
            Console.WriteLine("publicada " + v.Versao + ", instalada " + Atualizacao.VersaoInstalada + ": " + (nova ? "mais nova" : "nada a atualizar"));
            if (v.Notas != null) Console.WriteLine("notas: " + v.Notas);
            if (!nova) return 0;
            // The cancel delegate always answers false, so the download is never cancelled and a
            // path comes back.
            string setup = Atualizacao.BaixarSetup(v,
                delegate(long recebidos, long total) { Console.WriteLine("baixados " + recebidos + " de " + total + " bytes"); },
                delegate { return false; });
            Console.WriteLine("instalador: " + setup);
            // Aqui o programa iniciaria o instalador e continuaria aberto.
            Atualizacao.MarcarInstalando(v.Versao);
            Atualizacao.ApagarDownloads();
            Console.WriteLine("aguardando a limpeza dos downloads (30 s)");
            // The 32-second wait outlasts the cleanup delay; the tests show the file still present
            // at 25 s and gone by 32 s.
            Thread.Sleep(32000);
            return 0;
        }
        catch (Exception e)
        {
            // Only the four expected failure types become exit code 1; anything else is rethrown
            // unchanged.
            if (!(e is FormatException || e is WebException || e is ArquivoNaoConfere || e is IOException)) throw;
            Console.WriteLine("falhou: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
    }
}
