using System.Configuration;

namespace LanreLiaCFG
{
    /// <summary>
    /// Server and database names from the appSettings of the running program's configuration file.
    /// </summary>
    public class ConexionCFG
    {
        public string _Servidor = ConfigurationManager.AppSettings["Servidor"];
        public string _BaseDatos = ConfigurationManager.AppSettings["BaseDatos"];
        public string _BaseDatosSeg = ConfigurationManager.AppSettings["BaseDatosSeg"];
    }
}
