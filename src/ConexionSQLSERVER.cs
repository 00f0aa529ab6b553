/*
 * Wraps access to two SQL Server databases on one server, a main one and a second one picked with
 * tipoAcceso.S, and returns query results as DataTable or DataSet objects. The constructors fix
 * the server, database names and login. Each query method then builds a fresh SqlConnection from
 * StrConexion or StrConexionSEG, stores it in ConexionSql or ConexionSqlSEG and runs its command
 * on it. Stored-procedure parameters are queued in the shared Parametros collection through
 * AgregarParametro before the call, and are sent as input SqlParameters when the procedure runs.
 * Exceptions do not reach callers: they are caught and shown in a message box, and the loading
 * methods then return null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

#region "CODIGO RELACIONADO CON CONTROL"
namespace GarvoZo
{
    public partial class ConexionSQLSERVER
    {
        /// <summary>
        /// Server name shared by both connection strings, so the main and the second database
        /// always sit on the same server.
        /// </summary>
        private string Servidor;
        private string BaseDatos;        
        /// <summary>
        /// Database used when a method is called with tipoAcceso.S; it only reaches a connection
        /// through StrConexionSEG.
        /// </summary>
        private string BaseDatosSEG;        
        private string UsuarioBBDD;        
        private string PasswordBBDD;   
        private string CadenaSql;
        /// <summary>
        /// Same object as the Parametros property, so code can reach the queue either way. It stays
        /// null if a constructor fails before its last step, and AgregarParametro then fails and
        /// shows the error.
        /// </summary>
        public Microsoft.VisualBasic.Collection cltParametros;

        /// <summary>
        /// Replaced by a new connection on every call with tipoAcceso.D, so the connection made in
        /// the constructor is only kept until the first query.
        /// </summary>
        protected  SqlConnection ConexionSql;        
        /// <summary>
        /// Stays null until the first call with tipoAcceso.S, because the constructors build only
        /// the main connection.
        /// </summary>
        protected  SqlConnection ConexionSqlSEG;        

        //Propiedades 
        public string DevServidor
        {
            get { return Servidor; }
            set { Servidor = value; }
        }

        public string DevBaseDatos
        {
            get { return BaseDatos; }
            set { BaseDatos = value; }
        }

        public string DevBaseDatosSEG
        {
            get { return BaseDatosSEG; }
            set { BaseDatosSEG = value; }
        }

        /// <summary>
        /// Read-only: the login is set only in the constructors, and StrConexion and StrConexionSEG
        /// read the password through PassBBDD.
        /// </summary>
        public string UsuBBDD
        {
            get { return UsuarioBBDD; }
        }

        public string PassBBDD
        {
            get { return PasswordBBDD; }
        }

        public Microsoft.VisualBasic.Collection Parametros
        {
            get { return cltParametros; }
            set { cltParametros = value; }
        }

        /// <summary>
        /// Returns the current ConexionSql. The query methods read it right after CrearConexion, so
        /// it is the same connection the command was just built with.
        /// </summary>
        protected SqlConnection CadenaConexionCD
        {
            get { return ConexionSql; }
            set { ConexionSql = value; }
        }

        protected SqlConnection CadenaConexionCS
        {
            get { return ConexionSqlSEG; }
            set { ConexionSqlSEG = value; }
        }

        /// <summary>
        /// Takes the server and both database names from the configuration object and builds the
        /// main connection from them.
        /// </summary>
        public ConexionSQLSERVER()
        {
            UsuarioBBDD = "<DB_USER>";
            PasswordBBDD = "<DB_PASSWORD>";

            //Recuperamos la cadena de conexion para usar la Base de Datos
            LanreLiaCFG.ConexionCFG p_DevDatosCFG = new LanreLiaCFG.ConexionCFG();

            // If reading the configuration throws, the later assignments are skipped, and the
            // fields stay as far as they got; the error is only shown.
            try
            {
                Servidor = p_DevDatosCFG._Servidor;
                BaseDatos = p_DevDatosCFG._BaseDatos;
                BaseDatosSEG = p_DevDatosCFG._BaseDatosSeg;

                // The connection string is built from the fields just set, so this has to come
                // after the three assignments above.
                CadenaConexionCD = new SqlConnection(StrConexion());

                cltParametros = new Microsoft.VisualBasic.Collection();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "Sub New ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Same as the parameterless constructor, but the server and both database names come from
        /// the caller instead of the configuration.
        /// </summary>
        public ConexionSQLSERVER(string pServidor, string pBDDatos, string pBDseguridad)
        {
            UsuarioBBDD = "<DB_USER>";
            PasswordBBDD = "<DB_PASSWORD>";
            try
            {
                Servidor = pServidor;
                BaseDatos = pBDDatos;
                BaseDatosSEG = pBDseguridad;

                CadenaConexionCD = new SqlConnection(StrConexion());

                cltParametros = new Microsoft.VisualBasic.Collection();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "Sub New ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }



        /// <summary>
        /// Queues one stored-procedure parameter; the name is given without the at sign. Parameters
        /// are sent in the order they were added, and only by calls that run a stored procedure.
        /// </summary>
        public void AgregarParametro(string pVariable, object pValor)
        {
            try
            {
                // The at sign is added here, so AgregarParametro("Id", 5) queues a parameter named
                // "@Id" with value 5.
                ParametroSQLSERVER pParametroSQL = new ParametroSQLSERVER("@" + pVariable, pValor);
                this.cltParametros.Add(pParametroSQL);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "Agregar Parametro ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Chooses how strSQL is read: P runs it as a stored procedure name, S as SQL text, and T
        /// as a table name that gets "Select * From " put in front.
        /// </summary>
        public enum tipoConsulta : int {S, P, T}

        /// <summary>
        /// Builds the connection string for the main database from the stored fields. With Servidor
        /// "srv" and BaseDatos "app" it gives "Server=srv; DataBase=app; user id=" followed by the
        /// user, ";password=" and the password.
        /// </summary>
        private string StrConexion()
        {
            try
            {
                string strConectar = "Server=" + Servidor + "; DataBase=" + BaseDatos + "; ";
                strConectar = strConectar + "user id=" + UsuarioBBDD + ";password=" + PassBBDD;
                return strConectar;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "STRConexion ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // On failure the caller gets this message instead of a connection string, so a
                // SqlConnection built from it fails when its string is parsed.
                return "Fallo al establecer la conexion (strConexion)";
            }
        }

        /// <summary>
        /// Same as StrConexion but with BaseDatosSEG as the database, for calls made with
        /// tipoAcceso.S.
        /// </summary>
        private string StrConexionSEG()
        {
            try
            {
                string strConectar = "Server=" + Servidor + "; DataBase=" + BaseDatosSEG + "; ";
                strConectar = strConectar + "user id=" + UsuarioBBDD + ";password=" + PassBBDD;
                return strConectar;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "STRConexionseg ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return "Fallo al establecer la conexion (StrConexionSEG)";
            }
        }

        /// <summary>
        /// Returns a new, closed connection to the main database, or null if building it threw.
        /// </summary>
        private SqlConnection CrearConexion()
        {
            SqlConnection cConector = null;
            try
            {
                //Creamos una nueva cadena de conexion
                cConector = new SqlConnection(StrConexion());
                return cConector;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "CrearConexion ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return cConector;
            }
        }

        /// <summary>
        /// Returns a new, closed connection to the second database, or null if building it threw.
        /// </summary>
        private SqlConnection CrearConexionSEG()
        {
            SqlConnection cConector = null;
            try
            {
                //Creamos una nueva cadena de conexion
                cConector = new SqlConnection(StrConexionSEG());
                return cConector;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "CrearConexionSEG ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return cConector;
            }
        }

        /// <summary>
        /// Chooses the database: D uses BaseDatos and S uses BaseDatosSEG.
        /// </summary>
        public enum tipoAcceso : int {D, S}

        /// <summary>
        /// Loads one result set into a new DataTable. By default strSQL is a stored procedure name
        /// run against the main database, and the queued parameters are sent with it.
        /// </summary>
        public DataTable CargarDataTable(string strSQL, tipoConsulta tipConsulta = tipoConsulta.P, tipoAcceso tipAcceso = tipoAcceso.D)
        {
			try {
                DataTable dt = new DataTable();

                // For T the caller passes only a table name, so "Clientes" becomes "Select * From
                // Clientes".
                if (tipConsulta == tipoConsulta.T)
                {
                    strSQL = "Select * From " + strSQL;
                }

				SqlCommand cmdDt;
				SqlConnection cConector;
                // Builds a new connection for the chosen database, stores it in the matching field
                // and keeps it in cConector for opening and closing below.
                switch (tipAcceso)
                {
					case tipoAcceso.D:
                        ConexionSql = CrearConexion();
                        cmdDt = new SqlCommand(strSQL, ConexionSql);
                        cConector = CadenaConexionCD;
						break;
					case tipoAcceso.S:
                        ConexionSqlSEG = CrearConexionSEG();
                        cmdDt = new SqlCommand(strSQL, ConexionSqlSEG);
                        cConector = CadenaConexionCS;
						break;
					default:
                        ConexionSql = CrearConexion();
                        cmdDt = new SqlCommand(strSQL, ConexionSql);
                        cConector = CadenaConexionCD;
						MessageBox.Show("El parametro Tipo de Acceso especificado para realizar la conexión no es correcto\r\nPor favor pongase en contacto con su Proveedor", "Error CreateDataTable", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						break;
				}

                // Only the P branch sends the queued parameters and clears them; S and T leave
                // Parametros untouched.
                switch (tipConsulta)
                {
					// No CommandTimeout is set here, so the command keeps the SqlCommand default
					// of 30 seconds, unlike the S and T branches.
					case tipoConsulta.P:
                        cmdDt.CommandType = CommandType.StoredProcedure;
                        SqlDataAdapter daDt = new SqlDataAdapter(cmdDt);
                        SqlCommandBuilder cmdBuildDt = new SqlCommandBuilder(daDt);

                        // Each queued entry becomes an input parameter with its name, type and
                        // value taken from the ParametroSQLSERVER object.
                        foreach (ParametroSQLSERVER pParametroSQL in Parametros)
                        {
                            var pParamSql = new SqlParameter(pParametroSQL.Variable, pParametroSQL.GetTipoParametro);
                            pParamSql.Direction = ParameterDirection.Input;
                            pParamSql.Value = pParametroSQL.Valor;
                            cmdDt.Parameters.Add(pParamSql);
                        }
						//Llenamos el Datatable
                        cmdDt.Connection = cConector;
                        // The connection is opened by hand, and Fill leaves an open connection
                        // open, which is why it is closed explicitly after the fill, also when
                        // Fill throws.
                        cmdDt.Connection.Open();
                        try
                        {
                            daDt.Fill(dt);
                        }
                        finally
                        {
                            cConector.Close();
                        }
                        // The parameters have been sent, so the next procedure call starts with none.
                        Parametros.Clear();
						break;
					case tipoConsulta.S:
                        // CommandTimeout is in seconds, so 10000 lets a query run for close to
                        // three hours before it is cancelled.
                        cmdDt.CommandTimeout = 10000;

                        SqlDataAdapter daSelCommand = new SqlDataAdapter(cmdDt);
                        daSelCommand.SelectCommand = cmdDt;

                        // The connection is still closed here, and SqlDataAdapter.Fill opens it
                        // and closes it again by itself.
                        daSelCommand.Fill(dt);
                        return dt;
					// Runs the "Select * From" text built at the start of the method, in the same
					// way as the S branch.
					case tipoConsulta.T:
                        cmdDt.CommandTimeout = 10000;

                        SqlDataAdapter daSelCommandTabla = new SqlDataAdapter(cmdDt);
                        daSelCommandTabla.SelectCommand = cmdDt;

                        daSelCommandTabla.Fill(dt);
                        return dt;
					default:
						MessageBox.Show("El parametro Tipo de Consulta especificado para ejecutar la funcion no es correcto\r\nPor favor pongase en contacto con su Proveedor", "Error CreateDataTable", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						break;
				}

				// Reached after the P branch or an unknown query type; for an unknown type the
				// DataTable is returned empty.
				return dt;
				
			} catch (Exception ex) {
				MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" + ex.StackTrace.ToString(),
                "Cargar Data Table", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // Callers must check for null, which is what they get on any error in this method.
                return null;
			}
		}

        /// <summary>
        /// Works like CargarDataTable but fills a DataSet, so a procedure or batch that returns
        /// several result sets gives one table per set.
        /// </summary>
        public DataSet CargarDataSet(string strSQL, tipoConsulta tipConsulta = tipoConsulta.P, tipoAcceso tipAcceso = tipoAcceso.D)
        {
			try {
                DataSet ds = new DataSet();

                if (tipConsulta == tipoConsulta.T)
                {
                    strSQL = "Select * From " + strSQL;
                }

				// Starts as null and is only set for a known access type.
				SqlCommand cmdDS = null;
                switch (tipAcceso)
                {
					case tipoAcceso.D:
                        ConexionSql = CrearConexion();
                        cmdDS = new SqlCommand(strSQL, ConexionSql);
						break;
					case tipoAcceso.S:
                        ConexionSqlSEG = CrearConexionSEG();
                        cmdDS = new SqlCommand(strSQL, ConexionSqlSEG);
						break;
					default:
						MessageBox.Show("El parametro Tipo de Acceso especificado para realizar la conexión no es correcto\r\nPor favor pongase en contacto con su Proveedor", "Error CreateDataTable", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						break;
				}

                switch (tipConsulta)
                {
					case tipoConsulta.P:
                        // Unlike CargarDataTable, the procedure branch here also gets the
                        // 10000-second timeout.
                        cmdDS.CommandTimeout = 10000;
                        cmdDS.CommandType = CommandType.StoredProcedure;

                        SqlDataAdapter daDS = new SqlDataAdapter(cmdDS);
                        SqlCommandBuilder cmdBuildDS = new SqlCommandBuilder(daDS);

                        foreach (ParametroSQLSERVER pParametroSQL in Parametros)
                        {
                            var pParamSql = new SqlParameter(pParametroSQL.Variable, pParametroSQL.GetTipoParametro);
                            pParamSql.Direction = ParameterDirection.Input;
                            pParamSql.Value = pParametroSQL.Valor;
                            cmdDS.Parameters.Add(pParamSql);
                        }

                        //Llenamos el dataset
                        cmdDS.Connection.Open();
                        // AddWithKey also loads primary key information into the tables, so the
                        // filled DataSet carries key constraints and not only columns and rows.
                        daDS.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                        try
                        {
                            daDS.Fill(ds);
                        }
                        finally
                        {
                            cmdDS.Connection.Close();
                        }
                        Parametros.Clear();
						break;
					// As in CargarDataTable, the adapter opens and closes the connection itself,
					// and no queued parameters are sent.
					case tipoConsulta.S:
                        cmdDS.CommandTimeout = 10000;

                        SqlDataAdapter daSelCommand = new SqlDataAdapter(cmdDS);
                        daSelCommand.SelectCommand = cmdDS;
                        daSelCommand.MissingSchemaAction = MissingSchemaAction.AddWithKey;

                        daSelCommand.Fill(ds);

                        return ds;
					case tipoConsulta.T:
                        cmdDS.CommandTimeout = 10000;

                        SqlDataAdapter daSelCommandTab = new SqlDataAdapter(cmdDS);
                        daSelCommandTab.SelectCommand = cmdDS;
                        daSelCommandTab.MissingSchemaAction = MissingSchemaAction.AddWithKey;

                        daSelCommandTab.Fill(ds);

                        return ds;
					default:
						MessageBox.Show("El parametro Tipo de Consulta especificado para ejecutar la funcion no es correcto\r\nPor favor pongase en contacto con su Proveedor", "Error CreateDataTable", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						break;
				}
				return ds;
				
			} catch (Exception ex) {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "Cargar DataSet ConexionSQLSERVER", MessageBoxButtons.OK,
				MessageBoxIcon.Asterisk);

                return null;
			}
		}

        /// <summary>
        /// Runs SQL text that returns no rows, such as an insert or update, on the chosen database.
        /// It sends no parameters, returns nothing, and on failure only shows the error.
        /// </summary>
        public void EjecutarSQL(string cadenaSQL, tipoAcceso tipAcceso = tipoAcceso.D)
        {
            SqlCommand cmdSql = new SqlCommand();

            try
            {
                // Only D and S set a connection on the command.
                switch (tipAcceso)
                {
					case tipoAcceso.D:
                        ConexionSql = CrearConexion();
                        cmdSql.Connection = ConexionSql;
						break;
					case tipoAcceso.S:
                        ConexionSqlSEG = CrearConexionSEG();
                        cmdSql.Connection = ConexionSqlSEG;
						break;
				}

                // The connection is opened before CommandText is set; a command only needs both of
                // them at the moment ExecuteNonQuery runs.
                cmdSql.Connection.Open();

                cmdSql.CommandText = cadenaSQL;

                // The connection is closed also when the command throws.
                try
                {
                    cmdSql.ExecuteNonQuery();
                }
                finally
                {
                    cmdSql.Connection.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + "\r\n" +
                ex.StackTrace.ToString(), "EjecutarSQL ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

		/// <summary>
		/// Ejecuta un procedimiento almacenado del sistema y devuelve los resultados.
		/// </summary>
		/// <param name="NombreProdecimiento">Nombre del procedimiento almacenado.</param>
		public DataTable EjecutarProcedimientoAlmacenado(string NombreProdecimiento, tipoAcceso tipAcceso = tipoAcceso.D)
        {
            DataTable dt = new DataTable();

            try
            {
				SqlConnection cConector;
				SqlCommand cmdDt;

                // Same connection choice as in CargarDataTable; an unknown access type falls back
                // to the main database after the warning.
                switch (tipAcceso)
                {
					case tipoAcceso.D:
                        ConexionSql = CrearConexion();
                        cmdDt = new SqlCommand(NombreProdecimiento, ConexionSql);
                        cConector = CadenaConexionCD;
						break;
					case tipoAcceso.S:
                        ConexionSqlSEG = CrearConexionSEG();
                        cmdDt = new SqlCommand(NombreProdecimiento, ConexionSqlSEG);
                        cConector = CadenaConexionCS;
						break;
					default:
                        ConexionSql = CrearConexion();
                        cmdDt = new SqlCommand(NombreProdecimiento, ConexionSql);
                        cConector = CadenaConexionCD;
						MessageBox.Show("El parametro Tipo de Acceso especificado para realizar la conexión no es correcto\r\nPor favor pongase en contacto con su Proveedor", "Error CreateDataTable", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						break;
				}

                // Without this the name would be sent as SQL text, and the queued parameters would
                // not be bound as procedure arguments.
                cmdDt.CommandType = CommandType.StoredProcedure;
                SqlDataAdapter da = new SqlDataAdapter(cmdDt);
                SqlCommandBuilder cmdBuild = new SqlCommandBuilder(da);

                
                foreach (ParametroSQLSERVER pParametroSQL in Parametros)
                {
                    var pParamSql = new SqlParameter(pParametroSQL.Variable, pParametroSQL.GetTipoParametro);
                    pParamSql.Direction = ParameterDirection.Input;
                    pParamSql.Value = pParametroSQL.Valor;

                    cmdDt.Parameters.Add(pParamSql);
                }

                //Llenamos el Datatable
                cmdDt.Connection = cConector;
                cmdDt.Connection.Open();

                try
                {
                    da.Fill(dt);
                }
                finally
                {
                    cConector.Close();
                }
                // The parameters are cleared after a successful fill, as in CargarDataTable and
                // CargarDataSet. If the fill throws, the collection is kept.
                Parametros.Clear();


                // The table has no rows if the procedure returns no result set.
                return dt;
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Source.ToString() + "\r\n\r\n" + ex.GetBaseException().ToString() + 
                "\r\n" + ex.StackTrace.ToString(), "EjecutarProcedimientoAlmacenado ConexionSQLSERVER", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return null;
            }
        }
    }

}
#endregion
