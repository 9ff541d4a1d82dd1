using System;
using System.IO;
using System.Windows.Forms;

internal static class Aplicativo
{
    /// <summary>
    /// Pasta de dados do usuário, com o nome do produto e sem a versão, para que o estado
    /// (Instalando, por exemplo) sobreviva à atualização que ele registra.
    /// </summary>
    public static string PastaDados()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Application.ProductName);
    }
}
