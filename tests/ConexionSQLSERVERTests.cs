/*
 * Exercises the jobs of ConexionSQLSERVER against a running server: tables by name, data sets with
 * keys, procedures on the main and security databases, direct statements, how AgregarParametro
 * types and keeps its values, and which message box captions each failure shows. Each call runs
 * inside Mensajes, which closes the boxes it raises on Application.Idle and returns their
 * captions, so an empty list means the call showed no error. The assertions rely on rows seeded in
 * both databases.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using GarvoZo;
using Xunit;
using tipoAcceso = GarvoZo.ConexionSQLSERVER.tipoAcceso;
using tipoConsulta = GarvoZo.ConexionSQLSERVER.tipoConsulta;

// The jobs of ConexionSQLSERVER against the SQL Server stand-in (stubs/arrancar.sh must run first).
public class ConexionSQLSERVERTests
{
    // Runs pAccion, closing each message box that it shows as a user would, and returns their captions.
    private static List<string> Mensajes(Action pAccion)
    {
        var titulos = new List<string>();
        EventHandler cerrar = (s, e) =>
        {
            // On each Idle event only the first open form is recorded and closed; the return stops
            // the loop, so a second box waits for another Idle.
            foreach (Form f in Application.OpenForms)
            {
                titulos.Add(f.Text);
                f.Close();
                return;
            }
        };
        Application.Idle += cerrar;
        try
        {
            pAccion();
        }
        finally
        {
            // Unhooking in finally stops this handler from closing forms or collecting captions
            // after pAccion ends, even when pAccion throws.
            Application.Idle -= cerrar;
        }
        return titulos;
    }

    [Fact]
    public void CargarDataTable_ProcedimientoFiltraPorParametrosTipados()
    {
        var conexion = new ConexionSQLSERVER();
        DataTable dt = null;
        conexion.AgregarParametro("pCiudad", "Madrid");
        // A string, a decimal and a DateTime become NVarChar, Decimal and DateTime parameters
        // through GetTipoParametro; exactly one seeded client passes all three filters.
        conexion.AgregarParametro("pSaldoMinimo", 100.5m);
        conexion.AgregarParametro("pAltaDesde", new DateTime(2020, 1, 1));

        Assert.Empty(Mensajes(() => dt = conexion.CargarDataTable("BuscarClientes")));
        Assert.Equal("Ana Ruiz", ((DataRow)Assert.Single(dt.Rows))["Nombre"]);

        // The next call in a row sends only its own parameters.
        conexion.AgregarParametro("pActivo", true);
        conexion.AgregarParametro("pNivelMinimo", 5L);
        Assert.Empty(Mensajes(() => dt = conexion.CargarDataTable("BuscarUsuarios", tipoConsulta.P, tipoAcceso.S)));
        Assert.Equal("admin", ((DataRow)Assert.Single(dt.Rows))["Usuario"]);
    }

    [Fact]
    public void ParametroSQLSERVER_TipoSegunValor()
    {
        var conexion = new ConexionSQLSERVER();
        // One value per branch of GetTipoParametro plus null: a double maps to Float, and both a
        // string and null fall through to NVarChar, with null stored as DBNull.Value.
        var valores = new object[] { "a", 1, 2L, true, 1.5m, 1.5, DateTime.Today, null };
        var tipos = new[] { SqlDbType.NVarChar, SqlDbType.Int, SqlDbType.BigInt, SqlDbType.Bit, SqlDbType.Decimal,
            SqlDbType.Float, SqlDbType.DateTime, SqlDbType.NVarChar };
        foreach (var valor in valores)
        {
            conexion.AgregarParametro("p", valor);
        }

        for (int i = 0; i < valores.Length; i++)
        {
            // The i-th value added is read at index i + 1, and its name comes back with @ in front
            // although AgregarParametro was given plain p.
            var parametro = (ParametroSQLSERVER)conexion.Parametros[i + 1];
            Assert.Equal("@p", parametro.Variable);
            Assert.Equal(tipos[i], parametro.GetTipoParametro);
            Assert.Equal(valores[i] ?? DBNull.Value, parametro.Valor);
        }
    }

    [Fact]
    public void CargarDataTable_TablaPorNombre()
    {
        DataTable dt = null;

        Assert.Empty(Mensajes(() => dt = new ConexionSQLSERVER().CargarDataTable("Clientes", tipoConsulta.T)));
        Assert.Contains(dt.Select(), fila => (string)fila["Nombre"] == "Pedro Vidal" && (decimal)fila["Saldo"] == 2750m);
    }

    [Fact]
    public void CargarDataSet_UnaTablaPorConjuntoConSusClaves()
    {
        DataSet ds = null;

        Assert.Empty(Mensajes(() => ds = new ConexionSQLSERVER().CargarDataSet("ResumenClientes")));
        Assert.Equal(2, ds.Tables.Count);
        // The first result set keeps Id as its one primary key column; the second is checked only
        // for its first two column names.
        Assert.Equal("Id", Assert.Single(ds.Tables[0].PrimaryKey).ColumnName);
        Assert.Equal(new[] { "Ciudad", "Total" }, new[] { ds.Tables[1].Columns[0].ColumnName, ds.Tables[1].Columns[1].ColumnName });
    }

    [Fact]
    public void EjecutarSQL_CambioVistoPorLaSiguienteCarga()
    {
        var conexion = new ConexionSQLSERVER();
        DataTable dt = null;

        Assert.Empty(Mensajes(() =>
        {
            conexion.EjecutarSQL("INSERT INTO Clientes (Nombre, Ciudad, Saldo) VALUES ('Prueba EjecutarSQL', 'Bilbao', 5)");
            // The load runs between the insert and the delete, so Assert.Single sees just the
            // inserted Bilbao row, and the delete removes it before the assertion.
            dt = conexion.CargarDataTable("Select Nombre From Clientes Where Ciudad = 'Bilbao'", tipoConsulta.S);
            conexion.EjecutarSQL("DELETE FROM Clientes WHERE Ciudad = 'Bilbao'");
        }));
        Assert.Equal("Prueba EjecutarSQL", ((DataRow)Assert.Single(dt.Rows))[0]);
    }

    [Fact]
    public void EjecutarProcedimientoAlmacenado_FilasEnSeguridadYParametrosVaciados()
    {
        var conexion = new ConexionSQLSERVER();
        DataTable dt = null;
        conexion.AgregarParametro("pActivo", true);
        conexion.AgregarParametro("pNivelMinimo", 5L);

        Assert.Empty(Mensajes(() => dt = conexion.EjecutarProcedimientoAlmacenado("BuscarUsuarios", tipoAcceso.S)));
        Assert.Equal("admin", ((DataRow)Assert.Single(dt.Rows))["Usuario"]);
        // A successful call empties the parameter list; the failing calls in CadaMetodo leave it
        // as it was.
        Assert.Equal(0, conexion.Parametros.Count);
    }

    [Fact]
    public void CargarDataSet_ProcedimientoEnSeguridad()
    {
        var conexion = new ConexionSQLSERVER();
        DataSet ds = null;
        conexion.AgregarParametro("pActivo", false);
        conexion.AgregarParametro("pNivelMinimo", 0L);

        Assert.Empty(Mensajes(() => ds = conexion.CargarDataSet("BuscarUsuarios", tipoConsulta.P, tipoAcceso.S)));
        Assert.Equal("antiguo", ((DataRow)Assert.Single(ds.Tables[0].Rows))["Usuario"]);

        conexion.AgregarParametro("pActivo", true);
        conexion.AgregarParametro("pNivelMinimo", 5L);
        // The same procedure run twice with different values returns a different single row, so
        // the second call does not reuse the first call's parameters.
        Assert.Empty(Mensajes(() => ds = conexion.CargarDataSet("BuscarUsuarios", tipoConsulta.P, tipoAcceso.S)));
        Assert.Equal("admin", ((DataRow)Assert.Single(ds.Tables[0].Rows))["Usuario"]);
    }

    [Fact]
    public void PropiedadesDev_LlevanLaSiguienteLlamadaAOtroServidorYBase()
    {
        // Port 1 on loopback and databases named NoExiste would make any call fail, so rows coming
        // back show that the Dev properties replace the server and both databases for the calls
        // that follow.
        var conexion = new ConexionSQLSERVER("127.0.0.1,1", "NoExiste", "NoExiste");
        DataTable dt = null;
        conexion.DevServidor = "127.0.0.1";
        conexion.DevBaseDatos = "Gestion";
        conexion.DevBaseDatosSEG = "Seguridad";

        Assert.Empty(Mensajes(() => dt = conexion.CargarDataTable("Usuarios", tipoConsulta.T, tipoAcceso.S)));
        Assert.Equal(3, dt.Rows.Count);
        Assert.Empty(Mensajes(() => dt = conexion.CargarDataTable("Clientes", tipoConsulta.T)));
        Assert.Contains(dt.Select(), fila => (string)fila["Nombre"] == "Ana Ruiz");
    }

    [Fact]
    public void CadaMetodo_MuestraElErrorConSuTituloYDevuelveNull()
    {
        var conexion = new ConexionSQLSERVER();
        conexion.AgregarParametro("pActivo", true);
        object resultado = "";

        // Each method shows its own caption, one box per failure, and returns null instead of
        // throwing.
        Assert.Equal(new[] { "Cargar Data Table" }, Mensajes(() => resultado = conexion.CargarDataTable("NoExiste", tipoConsulta.T)));
        Assert.Null(resultado);
        Assert.Equal(new[] { "Cargar DataSet ConexionSQLSERVER" }, Mensajes(() => resultado = conexion.CargarDataSet("Select * From NoExiste", tipoConsulta.S)));
        Assert.Null(resultado);
        Assert.Equal(new[] { "EjecutarSQL ConexionSQLSERVER" }, Mensajes(() => conexion.EjecutarSQL("DELETE FROM NoExiste")));
        Assert.Equal(new[] { "EjecutarProcedimientoAlmacenado ConexionSQLSERVER" }, Mensajes(() => resultado = conexion.EjecutarProcedimientoAlmacenado("BuscarUsuarios")));
        Assert.Null(resultado);
        // The failed procedure call keeps pActivo queued, so the list still holds one entry.
        Assert.Equal(1, conexion.Parametros.Count);
    }

    [Fact]
    public void TipoAccesoFueraDeRango_AvisaYUsaLaBasePrincipalDondeElCodigoLoDice()
    {
        var conexion = new ConexionSQLSERVER();
        // Casts 7 to tipoAcceso to get a value outside its range.
        var fuera = (tipoAcceso)7;
        object resultado = null;

        // CargarDataTable and EjecutarProcedimientoAlmacenado warn with "Error CreateDataTable"
        // and still return rows from the main database.
        Assert.Equal(new[] { "Error CreateDataTable" }, Mensajes(() => resultado = conexion.CargarDataTable("Clientes", tipoConsulta.T, fuera)));
        Assert.NotEmpty(((DataTable)resultado).Rows);
        Assert.Equal(new[] { "Error CreateDataTable" }, Mensajes(() => resultado = conexion.EjecutarProcedimientoAlmacenado("ResumenClientes", fuera)));
        Assert.NotEmpty(((DataTable)resultado).Rows);
        // CargarDataSet shows the same warning, then fails with its own caption and returns null.
        Assert.Equal(new[] { "Error CreateDataTable", "Cargar DataSet ConexionSQLSERVER" }, Mensajes(() => resultado = conexion.CargarDataSet("Clientes", tipoConsulta.T, fuera)));
        Assert.Null(resultado);
        // EjecutarSQL shows only its own caption for the out-of-range value.
        Assert.Equal(new[] { "EjecutarSQL ConexionSQLSERVER" }, Mensajes(() => conexion.EjecutarSQL("DELETE FROM Clientes WHERE Id = 0", fuera)));
    }
}
