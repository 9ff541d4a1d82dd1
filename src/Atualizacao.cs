/*
 * Fetches a small JSON notice from a configurable address, validates its version, installer
 * address, SHA-256 and size, and downloads the installer only when the received file matches.
 * Consultar fetches and validates the notice, then records it with the check time in a key=value
 * settings file. Ler and Gravar share that file under one lock. UltimaConhecida rebuilds the last
 * notice from the file without the network, and HoraDeVerificar and VerificarSozinho decide from
 * it whether a daily check is due. BaixarSetup streams the installer to a temporary file, hashing
 * as it writes, and gives it its final name only after hash and length agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Instances come only from Validar, so Versao is normalized, Setup is absolute and on the notice's
/// host, Sha256 is 64 lowercase hex digits, and Tamanho is 0 when the notice gave no size.
/// </summary>
internal class VersaoPublicada
{
    public string Versao;
    public Uri Setup;
    public string Sha256;
    public long Tamanho;
    public string Notas;
}

/// <summary>O instalador que baixamos não bate com o SHA-256 publicado.</summary>
internal class ArquivoNaoConfere : Exception
{
    public ArquivoNaoConfere(string mensagem) : base(mensagem) { }
}

// ----------------------------------------------------------------------------
// Atualização automática do SinaLibras (docs/25).
//
// O endereço vem de PONTE_ATUALIZACAO_URL (para o teste, que aponta para
// localhost, e para um evento ou escola que hospede o aviso em outro lugar);
// sem ela, vale o UrlPadrao. O aviso diz o número, o link do instalador e o
// SHA-256; o instalador tem de bater com esse SHA-256, senão não roda.
//
// "verificar=nao" no arquivo de estado desliga a consulta diária.
// ----------------------------------------------------------------------------
internal static class Atualizacao
{
    // Endereço padrão do aviso publicado. Enquanto isso mora no código, uma
    // única troca do repositório exigiria fornecer um novo instalador.
    // Para testes e eventos não-públicos, aponte PONTE_ATUALIZACAO_URL para
    // outro endereço https://.
    const string UrlPadrao = "https://atualizacoes.example/ponte-libras-atualizacoes/releases/latest/download/versao.json";

    /// <summary>Tempo mínimo entre duas consultas automáticas.</summary>
    static readonly TimeSpan Intervalo = TimeSpan.FromHours(24);

    /// <summary>
    /// Shared by Ler and Gravar. A lock is reentrant on the same thread, so Gravar can call Ler
    /// while holding it, which makes read-modify-write of the settings file one unit among this
    /// process's threads.
    /// </summary>
    static readonly object trava = new object();

    /// <summary>Aponta para outro aviso sem nova compilação; para teste ou para uma escola que hospede por conta própria.</summary>
    public static Uri Url
    {
        // Read again on every access, so the target can change without a restart; a value that is
        // not an absolute URI makes the Uri constructor throw.
        get { return new Uri(Environment.GetEnvironmentVariable("PONTE_ATUALIZACAO_URL") ?? UrlPadrao); }
    }
    public static string VersaoInstalada { get { return Application.ProductVersion; } }

    /// <summary>
    /// The settings file sits beside this folder, not inside it, so clearing downloaded installers
    /// leaves the state untouched.
    /// </summary>
    static string Pasta { get { return Path.Combine(Aplicativo.PastaDados(), "atualizacao"); } }
    static string ArquivoEstado { get { return Path.Combine(Aplicativo.PastaDados(), "atualizacao.ini"); } }

    // ---- estado: o que a gente sabe da última consulta ----------------------

    static Dictionary<string, string> Ler()
    {
        // Keys compare case-insensitively, so VERIFICAR and verificar are the same setting.
        Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        lock (trava)
        {
            // ReadAllLines reads everything before parsing, so any read failure yields an empty
            // map and callers treat an unreadable file like a missing one.
            try
            {
                if (File.Exists(ArquivoEstado))
                    foreach (string linha in File.ReadAllLines(ArquivoEstado, Encoding.UTF8))
                    {
                        // A line needs a key before its first '='; lines starting with ';' are
                        // comments. For 'verificar = nao' the key is 'verificar' and the value
                        // 'nao'; a later duplicate overwrites an earlier one.
                        int i = linha.IndexOf('=');
                        if (i > 0 && !linha.StartsWith(";"))
                            d[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
                    }
            }
            catch (Exception) { }
        }
        return d;
    }

    static string Valor(Dictionary<string, string> d, string chave)
    {
        string v;
        // An empty value counts as absent, so 'ultima=' behaves like having no 'ultima' line.
        return d.TryGetValue(chave, out v) && v.Length > 0 ? v : null;
    }

    static void Gravar(Dictionary<string, string> mudancas)
    {
        lock (trava)
        {
            // Rereads the file inside the lock so entries written since the caller last read are
            // kept; only the keys in mudancas change.
            Dictionary<string, string> d = Ler();
            foreach (KeyValuePair<string, string> m in mudancas)
            {
                // A null value deletes the key. Line breaks become spaces because a newline would
                // split the entry, and Ler would parse the rest as another key.
                if (m.Value == null) d.Remove(m.Key);
                else d[m.Key] = m.Value.Replace('\r', ' ').Replace('\n', ' ');
            }
            try
            {
                Directory.CreateDirectory(Aplicativo.PastaDados());
                // The header starts with ';', so Ler skips it on the next read.
                StringBuilder texto = new StringBuilder(
                    "; SinaLibras: atualização automática (docs/25). verificar=nao desliga a consulta diária.\r\n");
                foreach (KeyValuePair<string, string> kv in d)
                    texto.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                File.WriteAllText(ArquivoEstado, texto.ToString(), Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }

    static void Gravar(string chave, string valor)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        d[chave] = valor;
        Gravar(d);
    }

    public static bool VerificarSozinho
    {
        // Only an explicit 'nao' turns checking off; a missing file, missing key or any other
        // value keeps it on.
        get { return !string.Equals(Valor(Ler(), "verificar"), "nao", StringComparison.OrdinalIgnoreCase); }
        set { Gravar("verificar", value ? "sim" : "nao"); }
    }

    public static bool HoraDeVerificar()
    {
        string ultima = Valor(Ler(), "ultima");
        DateTime quando;
        // A missing or unparsable timestamp means a check is due now.
        if (ultima == null || !DateTime.TryParse(ultima, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out quando))
            return true;
        // RoundtripKind keeps the UTC marker of the 'o' format Consultar writes. A negative gap,
        // such as a stored time in the future after the clock moved back, also counts as due, so a
        // bad timestamp cannot postpone checks. Example: last at 10:00 UTC and now 09:59 the next
        // day gives 23h59m, which is not due.
        TimeSpan passado = DateTime.UtcNow - quando.ToUniversalTime();
        return passado >= Intervalo || passado < TimeSpan.Zero;
    }

    // A versão cujo instalador foi iniciado, para a próxima execução saber.
    public static string Instalando() { return Valor(Ler(), "instalando"); }
    /// <summary>
    /// Stored in the same file; passing null removes the key, since Gravar deletes null values.
    /// </summary>
    public static void MarcarInstalando(string versao) { Gravar("instalando", versao); }

    // ---- comparar versões ---------------------------------------------------

    /// <summary>"3.6", "3.6.1" e "v3.6.0" viram um System.Version; o que não está no formato, nulo.</summary>
    public static Version Numero(string texto)
    {
        Version v;
        return texto != null && Version.TryParse(texto.Trim().TrimStart('v', 'V'), out v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }

    public static bool MaisNova(VersaoPublicada v)
    {
        // If the installed version cannot be parsed, this never reports an update.
        Version daqui = Numero(VersaoInstalada);
        return daqui != null && Numero(v.Versao) > daqui;
    }

    // ---- rede ---------------------------------------------------------------

    /// <summary>O último aviso já confirmado; serve para não deixar o menu sem o número da versão nova offline.</summary>
    public static VersaoPublicada UltimaConhecida()
    {
        Dictionary<string, string> d = Ler();
        Uri fonte = Url;
        // Se o endereço mudou desde a última confirmação (troca de repositório,
        // ou PONTE_ATUALIZACAO_URL para outro aviso), o estado antigo não vale
        // para ele.
        if (Valor(d, "fonte") != fonte.ToString()) return null;
        // Stored values go through the same Validar as fresh ones, so a hand-edited or truncated
        // file yields null instead of a half-valid notice.
        try { return Validar(fonte, Valor(d, "publicada"), Valor(d, "setup"), Valor(d, "sha256"), Valor(d, "tamanho"), Valor(d, "notas")); }
        catch (Exception) { return null; }
    }

    public static VersaoPublicada Consultar()
    {
        Uri url = Url;
        string texto;
        // 15 seconds for the connection and for each read.
        using (HttpWebResponse resp = (HttpWebResponse)Pedido(url, 15000).GetResponse())
        using (Stream corpo = resp.GetResponseStream())
        {
            // The size check runs after each chunk, so up to one 8 KiB chunk past 64 KiB is
            // buffered before the throw.
            MemoryStream ms = new MemoryStream();
            byte[] miolo = new byte[8192];
            int n;
            while ((n = corpo.Read(miolo, 0, miolo.Length)) > 0)
            {
                ms.Write(miolo, 0, n);
                if (ms.Length > 64 * 1024) throw new FormatException("versao.json grande demais");
            }
            // Strips a leading byte-order mark that UTF-8 decoding leaves at the start of the
            // string, ahead of the opening brace.
            texto = Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF');
        }
        // A JSON array or scalar deserializes to something other than a dictionary, so the 'as'
        // cast yields null.
        Dictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(texto) as Dictionary<string, object>;
        if (d == null) throw new FormatException("versao.json não é um objeto JSON");
        // Network and parse errors reach the caller. State is written only after validation
        // succeeds, so a failed check leaves 'ultima' unchanged and HoraDeVerificar keeps
        // returning true.
        VersaoPublicada v = Validar(url, Campo(d, "versao"), Campo(d, "setup"), Campo(d, "sha256"), Campo(d, "tamanho"), Campo(d, "notas"));
        Gravar(new Dictionary<string, string> {
            { "ultima", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
            { "fonte", url.ToString() },
            { "publicada", v.Versao }, { "setup", v.Setup.ToString() }, { "sha256", v.Sha256 },
            { "tamanho", v.Tamanho.ToString(CultureInfo.InvariantCulture) }, { "notas", v.Notas }
        });
        return v;
    }

    static string Campo(Dictionary<string, object> d, string chave)
    {
        object v;
        // A JSON number such as 12345 becomes the string '12345' under the invariant culture for
        // Validar to parse; JSON null counts as missing.
        return d.TryGetValue(chave, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>Só vale o que a gente sabe montar: versão clara, endereço no mesmo servidor, SHA-256 certo.</summary>
    static VersaoPublicada Validar(Uri fonte, string versao, string setup, string sha256, string tamanho, string notas)
    {
        Version v = Numero(versao);
        if (v == null) throw new FormatException("versão inválida no versao.json");
        Uri url;
        // A relative value such as 'setup.exe' resolves against the notice's address; an absolute
        // one replaces it.
        if (string.IsNullOrEmpty(setup) || !Uri.TryCreate(fonte, setup, out url))
            throw new FormatException("versao.json sem o endereço do instalador");
        // Accepts https, or plain http only when both the installer and the notice are on
        // loopback. The host must equal the notice's host.
        bool seguro = url.Scheme == Uri.UriSchemeHttps
            || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback && fonte.IsLoopback);
        if (!seguro || !string.Equals(url.Host, fonte.Host, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("endereço do instalador recusado: " + url);
        // Exactly 64 hex digits. It is stored lowercase below so a plain string comparison with
        // Hex's output works.
        if (sha256 == null || !Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$"))
            throw new FormatException("SHA-256 inválido no versao.json");
        long tam = 0;
        // Size is optional: when missing it stays 0, which later turns off the size checks. A
        // negative size, or one above 2,100,000,000, is rejected.
        if (!string.IsNullOrEmpty(tamanho) && (!long.TryParse(tamanho, NumberStyles.Integer, CultureInfo.InvariantCulture, out tam) || tam < 0 || tam > 2100000000L))
            throw new FormatException("tamanho inválido no versao.json");
        return new VersaoPublicada {
            Versao = v.ToString(v.Revision > 0 ? 4 : 3), Setup = url, Sha256 = sha256.ToLowerInvariant(),
            Tamanho = tam, Notas = string.IsNullOrEmpty(notas) ? null : (notas.Length > 400 ? notas.Substring(0, 400) + "…" : notas)
        };
    }

    static HttpWebRequest Pedido(Uri u, int espera)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
        req.Timeout = espera;
        req.ReadWriteTimeout = espera;
        req.UserAgent = "SinaLibras/" + VersaoInstalada;
        // NoCacheNoStore forces a fresh response every time. Loopback requests skip any system
        // proxy so they reach the local server directly.
        req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        if (u.IsLoopback) req.Proxy = null;
        return req;
    }

    // ---- o instalador: baixar, conferir, guardar ----------------------------

    /// <summary>
    /// Baixa o instalador, conferindo o SHA-256 enquanto grava. Se cancelado ou
    /// errado, nada fica para trás: o que começava a chegar não passa de um
    /// arquivo provisório.
    /// </summary>
    public static string BaixarSetup(VersaoPublicada v, Action<long, long> progresso, Func<bool> cancelado)
    {
        Directory.CreateDirectory(Pasta);
        string destino = Path.Combine(Pasta, "SinaLibras-Setup-" + v.Versao + ".exe");
        // Setups de outras versões que o próprio programa baixou nesta pasta saem.
        foreach (string antigo in Directory.GetFiles(Pasta, "*Libras-Setup-*"))
            if (!string.Equals(antigo, destino, StringComparison.OrdinalIgnoreCase)) ApagarSemErro(antigo);
        // An earlier download is reused only if its hash still matches; otherwise it is removed
        // and downloaded again.
        if (File.Exists(destino))
        {
            if (Sha256DoArquivo(destino) == v.Sha256) return destino;
            File.Delete(destino); // a sobra de uma tentativa que falhou no meio
        }
        string parcial = destino + ".parcial";
        long recebidos = 0;
        string conferido;
        try
        {
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            {
                using (HttpWebResponse resp = (HttpWebResponse)Pedido(v.Setup, 30000).GetResponse())
                using (Stream corpo = resp.GetResponseStream())
                using (FileStream saida = new FileStream(parcial, FileMode.Create, FileAccess.Write))
                {
                    // The progress total prefers the published size. Otherwise it uses
                    // Content-Length, which is -1 when the server sends none.
                    long total = v.Tamanho > 0 ? v.Tamanho : resp.ContentLength;
                    byte[] miolo = new byte[81920];
                    DateTime ultimoRelato = DateTime.MinValue;
                    int n;
                    while ((n = corpo.Read(miolo, 0, miolo.Length)) > 0)
                    {
                        // Polled once per chunk, before the chunk is written; after the break, the
                        // check following the using block deletes the partial file and returns
                        // null.
                        if (cancelado()) break;
                        saida.Write(miolo, 0, n);
                        sha.TransformBlock(miolo, 0, n, null, 0);
                        recebidos += n;
                        // Stops as soon as more bytes than published arrive, instead of
                        // downloading an oversized file to the end.
                        if (v.Tamanho > 0 && recebidos > v.Tamanho) throw new ArquivoNaoConfere("arquivo maior que o publicado");
                        // At most one progress report every 250 ms. The first chunk always reports
                        // because ultimoRelato starts at MinValue, and the call after the loop
                        // reports the final count.
                        if ((DateTime.Now - ultimoRelato).TotalMilliseconds >= 250)
                        {
                            ultimoRelato = DateTime.Now;
                            progresso(recebidos, total);
                        }
                    }
                    progresso(recebidos, total);
                }
                if (cancelado()) { ApagarSemErro(parcial); return null; }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                conferido = Hex(sha.Hash);
            }
        }
        catch (Exception) { ApagarSemErro(parcial); throw; }
        // A download that ends early fails here. Example: with Tamanho 1000 and 900 bytes
        // received, recebidos differs and the hash will not match.
        if (conferido != v.Sha256 || (v.Tamanho > 0 && recebidos != v.Tamanho))
        {
            ApagarSemErro(parcial);
            throw new ArquivoNaoConfere("SHA-256 " + conferido + " (" + recebidos + " bytes); publicado " + v.Sha256 + (v.Tamanho > 0 ? " (" + v.Tamanho + " bytes)" : ""));
        }
        // Only a verified file gets the final name, so the reuse check above sees either complete
        // installers or ones whose hash it rechecks.
        File.Move(parcial, destino);
        return destino;
    }

    public static void ApagarDownloads()
    {
        // Depois de uns instantes: o instalador pode ainda estar abrindo o arquivo.
        new Thread(delegate() {
            Thread.Sleep(30000);
            try { if (Directory.Exists(Pasta)) foreach (string f in Directory.GetFiles(Pasta, "*Libras-Setup-*")) ApagarSemErro(f); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    static void ApagarSemErro(string arquivo)
    {
        try { if (File.Exists(arquivo)) File.Delete(arquivo); } catch (Exception) { }
    }

    static string Sha256DoArquivo(string arquivo)
    {
        using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
        using (FileStream s = File.OpenRead(arquivo))
            return Hex(sha.ComputeHash(s));
    }

    static string Hex(byte[] bytes)
    {
        // Lowercase hex without dashes, the same form Validar stores, so the comparisons can use
        // plain string equality.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
}
