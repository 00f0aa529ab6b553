/*
 * Runs each job of ConexionSQLSERVER once and prints the rows it returns under a title: a table by
 * name, a data set whose tables show their primary key columns, a procedure with typed parameters,
 * an UPDATE followed by a select of the rows it touched, and a procedure on the security database.
 * Parameters are added with AgregarParametro just before the call that uses them.
 */
using System;
using System.Data;
using GarvoZo;

namespace Ejemplo
{
    // A calling program's part: the names come from App.config, the values go in as parameters.
    class Program
    {
        static void Main()
        {
            ConexionSQLSERVER conexion = new ConexionSQLSERVER();

            Mostrar("Clientes (tabla)", conexion.CargarDataTable("Clientes", ConexionSQLSERVER.tipoConsulta.T));

            foreach (DataTable dt in conexion.CargarDataSet("ResumenClientes").Tables)
            {
                // A table with no primary key gives an empty PrimaryKey array, so its title ends
                // in "clave" with nothing after it.
                Mostrar("ResumenClientes " + dt.TableName + ", clave " + string.Join(",", Array.ConvertAll(dt.PrimaryKey, c => c.ColumnName)), dt);
            }

            conexion.AgregarParametro("pCiudad", "Madrid");
            conexion.AgregarParametro("pSaldoMinimo", 50m);
            conexion.AgregarParametro("pAltaDesde", new DateTime(2020, 1, 1));
            Mostrar("BuscarClientes Madrid", conexion.CargarDataTable("BuscarClientes"));

            // Each run of the program adds another 10 to the Sevilla balances.
            conexion.EjecutarSQL("UPDATE Clientes SET Saldo = Saldo + 10 WHERE Ciudad = 'Sevilla'");
            Mostrar("Sevilla tras EjecutarSQL", conexion.CargarDataTable("Select Nombre, Saldo From Clientes Where Ciudad = 'Sevilla'", ConexionSQLSERVER.tipoConsulta.S));

            conexion.AgregarParametro("pActivo", true);
            conexion.AgregarParametro("pNivelMinimo", 1L);
            Mostrar("BuscarUsuarios (seguridad)", conexion.EjecutarProcedimientoAlmacenado("BuscarUsuarios", ConexionSQLSERVER.tipoAcceso.S));
        }

        static void Mostrar(string pTitulo, DataTable pTabla)
        {
            Console.WriteLine("== " + pTitulo);
            foreach (DataRow fila in pTabla.Rows)
            {
                Console.WriteLine("   " + string.Join(" | ", fila.ItemArray));
            }
        }
    }
}
