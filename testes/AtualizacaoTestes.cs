/*
 * Exercises Atualizacao against a loopback HTTP server that is started once in the static
 * constructor. The server answers each request path from the shared publicado dictionary.
 * XDG_DATA_HOME is set to a fresh temporary folder, so the data folder lives there. Each test's
 * constructor deletes that folder, clears what is served and points PONTE_ATUALIZACAO_URL at the
 * server. As a result every test starts with no state file and nothing published. The helpers
 * build a JSON notice and setup bytes, serve them, and read or write the atualizacao.ini state
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// Os trabalhos de ../shared/jobs.md, pela própria Atualizacao, contra um aviso servido em 127.0.0.1.
public class AtualizacaoTestes
{
    /// <summary>
    /// The server thread and the tests both use this dictionary, so every access takes its lock.
    /// </summary>
    static readonly Dictionary<string, byte[]> publicado = new Dictionary<string, byte[]>();
    static readonly string endereco;

    static AtualizacaoTestes()
    {
        // A new GUID per run gives a data folder that no earlier run has touched.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "atualizacao-testes-" + Guid.NewGuid()));
        // Binding port 0 lets the system pick a free port; the listener stops so that HttpListener
        // can take that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        endereco = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
        livre.Stop();
        HttpListener servidor = new HttpListener();
        servidor.Prefixes.Add(endereco);
        servidor.Start();
        // The thread is a background thread, so its endless loop does not keep the test process
        // alive.
        new Thread(delegate() {
            while (true)
            {
                HttpListenerContext c = servidor.GetContext();
                byte[] corpo;
                lock (publicado) publicado.TryGetValue(c.Request.Url.AbsolutePath, out corpo);
                // Any path not in the dictionary gets 404; after a clear, this looks like the
                // notice being unavailable.
                if (corpo == null) c.Response.StatusCode = 404;
                else c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public AtualizacaoTestes()
    {
        // The recursive delete removes both the state file and the downloads folder.
        if (Directory.Exists(Aplicativo.PastaDados())) Directory.Delete(Aplicativo.PastaDados(), true);
        lock (publicado) publicado.Clear();
        Environment.SetEnvironmentVariable("PONTE_ATUALIZACAO_URL", endereco + "versao.json");
    }

    static string Estado { get { return Path.Combine(Aplicativo.PastaDados(), "atualizacao.ini"); } }
    static string Downloads { get { return Path.Combine(Aplicativo.PastaDados(), "atualizacao"); } }

    static void Servir(string caminho, byte[] corpo) { lock (publicado) publicado[caminho] = corpo; }
    static void Aviso(string json) { Servir("/versao.json", System.Text.Encoding.UTF8.GetBytes(json)); }
    /// <summary>
    /// The given lines replace the whole state file.
    /// </summary>
    static void Escrever(params string[] linhas) { Directory.CreateDirectory(Aplicativo.PastaDados()); File.WriteAllLines(Estado, linhas); }

    /// <summary>
    /// The same seed always yields the same bytes, so Bytes(1000, 1) called twice produces equal
    /// contents.
    /// </summary>
    static byte[] Bytes(int n, int semente)
    {
        byte[] b = new byte[n];
        new Random(semente).NextBytes(b);
        return b;
    }

    static string Sha(byte[] b)
    {
        // Produces lowercase hex with no dashes, 64 characters for SHA-256.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    static string Json(string versao, string setup, string sha256, string resto)
    {
        // resto goes in raw before the closing brace, so it must start with a comma.
        return "{\"versao\":\"" + versao + "\",\"setup\":\"" + setup + "\",\"sha256\":\"" + sha256 + "\"" + resto + "}";
    }

    static VersaoPublicada Publicar(string versao, byte[] setup)
    {
        Servir("/setup.exe", setup);
        // The setup is named relative to the notice, and the first test expects it resolved
        // against the notice URL.
        Aviso(Json(versao, "setup.exe", Sha(setup), ",\"tamanho\":" + setup.Length));
        return Atualizacao.Consultar();
    }

    [Fact]
    public void ConsultarValidaEGravaOAviso()
    {
        byte[] setup = Bytes(1000, 1);
        // The "v" prefix, the uppercase hash and the 500-character notes must come back as
        // "3.7.0", lowercase hex and 400 characters plus an ellipsis.
        Aviso(Json("v3.7", "setup.exe", Sha(setup).ToUpperInvariant(), ",\"tamanho\":1000,\"notas\":\"" + new string('n', 500) + "\""));
        VersaoPublicada v = Atualizacao.Consultar();
        Assert.Equal("3.7.0", v.Versao);
        Assert.Equal(new Uri(endereco + "setup.exe"), v.Setup);
        Assert.Equal(Sha(setup), v.Sha256);
        Assert.Equal(1000, v.Tamanho);
        Assert.Equal(new string('n', 400) + "…", v.Notas);
        string ini = File.ReadAllText(Estado);
        Assert.Contains("publicada=3.7.0", ini);
        Assert.Contains("fonte=" + endereco + "versao.json", ini);
    }

    [Fact]
    public void AvisoRecusadoLancaFormatExceptionENadaGrava()
    {
        string sha = new string('a', 64);
        // Each notice fails for one reason: a non-numeric version, plain http on localhost, a
        // 63-character hash, a negative size, an array in place of an object, or 70000 characters
        // of notes.
        string[] avisos = {
            Json("tres", "s.exe", sha, ""),
            Json("3.7", "http://localhost:1/s.exe", sha, ""),
            Json("3.7", "s.exe", sha.Substring(1), ""),
            Json("3.7", "s.exe", sha, ",\"tamanho\":-1"),
            "[" + Json("3.7", "s.exe", sha, "") + "]",
            Json("3.7", "s.exe", sha, ",\"notas\":\"" + new string('n', 70000) + "\"")
        };
        foreach (string aviso in avisos)
        {
            Aviso(aviso);
            Assert.Throws<FormatException>(delegate { Atualizacao.Consultar(); });
            // The first 60 characters of the notice identify which case failed.
            Assert.False(File.Exists(Estado), aviso.Substring(0, 60));
        }
    }

    [Fact]
    public void MaisNovaComparaComAVersaoInstalada()
    {
        Assert.Equal(new Version(3, 6, 0, 0), Atualizacao.Numero("3.6"));
        Assert.Equal(new Version(3, 6, 1, 0), Atualizacao.Numero("3.6.1"));
        Assert.Equal(new Version(3, 6, 0, 0), Atualizacao.Numero("v3.6.0"));
        Assert.Null(Atualizacao.Numero("3.6-beta"));
        Assert.True(Atualizacao.MaisNova(Publicar("99.0", Bytes(10, 1))));
        // A version equal to the installed one does not count as newer.
        Assert.False(Atualizacao.MaisNova(new VersaoPublicada { Versao = Atualizacao.VersaoInstalada }));
    }

    [Fact]
    public void UltimaConhecidaSemRede()
    {
        Publicar("3.7", Bytes(10, 1));
        // With nothing served, the answer can only come from the state file.
        lock (publicado) publicado.Clear();
        Assert.Equal("3.7.0", Atualizacao.UltimaConhecida().Versao);
        // Once the URL differs from the stored fonte, the stored notice is no longer returned.
        Environment.SetEnvironmentVariable("PONTE_ATUALIZACAO_URL", "https://atualizacoes.invalid/versao.json");
        Assert.Null(Atualizacao.UltimaConhecida());
        // O que está gravado passa pela mesma validação: http fora do loopback não vale.
        string[] linhas = { "fonte=https://atualizacoes.invalid/versao.json", "publicada=3.7", "sha256=" + new string('a', 64), "setup=https://atualizacoes.invalid/s.exe" };
        Escrever(linhas);
        Assert.NotNull(Atualizacao.UltimaConhecida());
        // Only the scheme changes here: an https setup is accepted, plain http off the loopback is
        // not.
        linhas[3] = "setup=http://atualizacoes.invalid/s.exe";
        Escrever(linhas);
        Assert.Null(Atualizacao.UltimaConhecida());
    }

    [Fact]
    public void VerificacaoDiaria()
    {
        Assert.True(Atualizacao.HoraDeVerificar());
        Publicar("3.7", Bytes(10, 1));
        Assert.False(Atualizacao.HoraDeVerificar());
        // Both a check 25 hours old and a timestamp an hour in the future make a new check due.
        Escrever("ultima=" + DateTime.UtcNow.AddHours(-25).ToString("o"));
        Assert.True(Atualizacao.HoraDeVerificar());
        Escrever("ultima=" + DateTime.UtcNow.AddHours(1).ToString("o"));
        Assert.True(Atualizacao.HoraDeVerificar());

        Assert.True(Atualizacao.VerificarSozinho);
        // A line starting with ";" and an unrecognised value both leave the default of true; key
        // and value match regardless of case and spacing.
        Escrever("; verificar=nao", "verificar=talvez");
        Assert.True(Atualizacao.VerificarSozinho);
        Escrever("VERIFICAR = NAO");
        Assert.False(Atualizacao.VerificarSozinho);
        Atualizacao.VerificarSozinho = true;
        Assert.True(Atualizacao.VerificarSozinho);
    }

    [Fact]
    public void BaixarSetupConfereReaproveitaEApagaOsDeOutrasVersoes()
    {
        byte[] setup = Bytes(300000, 1);
        // A setup left from another version must be gone after the download.
        string velho = Path.Combine(Downloads, "Libras-Setup-3.6.0.exe");
        Directory.CreateDirectory(Downloads);
        File.WriteAllText(velho, "x");
        VersaoPublicada v = Publicar("3.7", setup);
        long ultimo = 0;
        string caminho = Atualizacao.BaixarSetup(v, delegate(long recebidos, long total) { Assert.Equal(setup.Length, total); ultimo = recebidos; }, delegate { return false; });
        Assert.Equal(setup.Length, ultimo);
        Assert.Equal(setup, File.ReadAllBytes(caminho));
        Assert.False(File.Exists(velho));
        // With nothing served, the second call must reuse the file that was already verified.
        lock (publicado) publicado.Clear();
        Assert.Equal(caminho, Atualizacao.BaixarSetup(v, delegate { }, delegate { return false; }));
    }

    [Fact]
    public void BaixarSetupNaoDeixaArquivoQuandoNaoConfereOuCancela()
    {
        VersaoPublicada v = Publicar("3.7", Bytes(1000, 1));
        // Both wrong payloads are tried: the same length with other content, and one extra byte.
        foreach (byte[] outro in new byte[][] { Bytes(1000, 2), Bytes(1001, 1) })
        {
            Servir("/setup.exe", outro);
            Assert.Throws<ArquivoNaoConfere>(delegate { Atualizacao.BaixarSetup(v, delegate { }, delegate { return false; }); });
            Assert.Empty(Directory.GetFiles(Downloads));
        }
        Servir("/setup.exe", Bytes(1000, 1));
        // A cancel that answers true returns null and leaves no file behind.
        Assert.Null(Atualizacao.BaixarSetup(v, delegate { }, delegate { return true; }));
        Assert.Empty(Directory.GetFiles(Downloads));
    }

    [Fact]
    public void MarcarInstalandoLembraEApaga()
    {
        Assert.Null(Atualizacao.Instalando());
        Atualizacao.MarcarInstalando("3.7.0");
        // Writing the other setting checks that both values coexist in the state file and survive
        // each other's updates.
        Atualizacao.VerificarSozinho = false;
        Assert.Equal("3.7.0", Atualizacao.Instalando());
        Atualizacao.MarcarInstalando(null);
        Assert.Null(Atualizacao.Instalando());
        Assert.False(Atualizacao.VerificarSozinho);
    }

    [Fact]
    public void ApagarDownloadsDepoisDe30Segundos()
    {
        string setup = Path.Combine(Downloads, "Libras-Setup-3.7.0.exe");
        Directory.CreateDirectory(Downloads);
        File.WriteAllText(setup, "x");
        Atualizacao.ApagarDownloads();
        // The two waits bracket the delay: the file must still exist at 25 s and be gone by 32 s.
        Thread.Sleep(25000);
        Assert.True(File.Exists(setup));
        Thread.Sleep(7000);
        Assert.False(File.Exists(setup));
        // Only the downloads are removed, not the data folder.
        Assert.True(Directory.Exists(Aplicativo.PastaDados()));
    }
}
