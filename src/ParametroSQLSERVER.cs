using System;
using System.Data;

namespace GarvoZo
{
    /// <summary>
    /// A stored procedure parameter kept by ConexionSQLSERVER.AgregarParametro until the call.
    /// </summary>
    public class ParametroSQLSERVER
    {
        private string NombreVariable;
        private object ValorVariable;

        public ParametroSQLSERVER(string pVariable, object pValor)
        {
            NombreVariable = pVariable;
            // A null value is sent as NULL; SqlClient would leave a null Value out of the call.
            ValorVariable = pValor ?? DBNull.Value;
        }

        public string Variable
        {
            get { return NombreVariable; }
        }

        public object Valor
        {
            get { return ValorVariable; }
        }

        // The SQL Server type that matches the type of the value.
        public SqlDbType GetTipoParametro
        {
            get
            {
                if (ValorVariable is int) return SqlDbType.Int;
                if (ValorVariable is long) return SqlDbType.BigInt;
                if (ValorVariable is bool) return SqlDbType.Bit;
                if (ValorVariable is decimal) return SqlDbType.Decimal;
                if (ValorVariable is double) return SqlDbType.Float;
                if (ValorVariable is DateTime) return SqlDbType.DateTime;
                return SqlDbType.NVarChar;
            }
        }
    }
}
