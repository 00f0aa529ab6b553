// Stand-in for SQL Server, for the tests and the example only. It speaks the part of TDS 7.4 that
// System.Data.SqlClient uses here, on 127.0.0.1 (port from the first argument, default 1433), and hands
// every statement and procedure call to MariaDB (address from the second argument, default
// localhost:3306), which checks the login and computes every row and count.
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

class SqlServer
{
    static readonly Encoding U = Encoding.Unicode;
    static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
    static readonly byte[] Intercalacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static string MariaDB = "localhost:3306";

    static void Main(string[] args)
    {
        if (args.Length > 1) MariaDB = args[1];
        // Listens on the loopback address only, where SQL Server listens on the addresses its
        // configuration names.
        var escucha = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
        escucha.Start();
        while (true)
        {
            var cliente = escucha.AcceptTcpClient();
            new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
        }
    }

    // One client connection: one MariaDB connection, opened with the credentials of LOGIN7.
    static void Atender(TcpClient cliente)
    {
        MySqlConnection bd = null;
        int tamano = 4096;
        try
        {
            var red = cliente.GetStream();
            while (true)
            {
                byte[] datos = Leer(red, out byte tipo);
                var w = new BinaryWriter(new MemoryStream());
                try
                {
                    // The PRELOGIN reply is one fixed byte sequence whatever the client offered,
                    // where SQL Server builds its answer from its settings and the request; any
                    // other message type, such as an attention, gets no reply here, while SQL
                    // Server acknowledges an attention with a DONE.
                    if (tipo == 0x12) w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    else if (tipo == 0x10) bd = Login(datos, w, ref tamano);
                    else if (tipo == 1) Lote(bd, U.GetString(datos, BitConverter.ToInt32(datos, 0), datos.Length - BitConverter.ToInt32(datos, 0)), w);
                    else if (tipo == 3) Rpc(bd, datos, w);
                    else continue;
                }
                catch (MySqlException ex)
                {
                    Error(w, ex.Number, 16, ex.Message);
                    Done(w, 0xFD, 2, 0);
                }
                Enviar(red, ((MemoryStream)w.BaseStream).ToArray(), tamano);
                if (tipo == 0x10 && bd == null) break;
            }
        }
        catch (Exception)
        {
            // The client left, or sent what the stand-in does not speak: only this connection ends.
        }
        finally
        {
            bd?.Dispose();
            cliente.Close();
        }
    }

    // A whole message, joined from its packets.
    static byte[] Leer(Stream red, out byte tipo)
    {
        var datos = new MemoryStream();
        var cabecera = new byte[8];
        do
        {
            red.ReadExactly(cabecera);
            var cuerpo = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
            red.ReadExactly(cuerpo);
            datos.Write(cuerpo);
        } while ((cabecera[1] & 1) == 0);
        tipo = cabecera[0];
        return datos.ToArray();
    }

    static void Enviar(Stream red, byte[] datos, int tamano)
    {
        int parte = tamano - 8, numero = 0;
        for (int i = 0; i == 0 || i < datos.Length; i += parte)
        {
            int largo = Math.Min(parte, datos.Length - i) + 8;
            red.Write(new byte[] { 4, (byte)(i + parte >= datos.Length ? 1 : 0), (byte)(largo >> 8), (byte)largo, 0, 0, (byte)++numero, 0 });
            red.Write(datos, i, largo - 8);
        }
    }

    static MySqlConnection Login(byte[] d, BinaryWriter w, ref int tamano)
    {
        // Each field is an offset and a length in characters; the password is XORed with 0xA5 after
        // its nibbles were swapped.
        string Campo(int posicion, bool clave = false)
        {
            var b = d.Skip(BitConverter.ToUInt16(d, posicion)).Take(BitConverter.ToUInt16(d, posicion + 2) * 2).ToArray();
            return U.GetString(clave ? b.Select(x => (byte)((x ^ 0xA5) << 4 | (x ^ 0xA5) >> 4)).ToArray() : b);
        }
        string usuario = Campo(40), baseDatos = Campo(68);
        var bd = new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = MariaDB.Split(':')[0], Port = uint.Parse(MariaDB.Split(':')[1]),
            UserID = usuario, Password = Campo(44, true), Database = baseDatos
        }.ConnectionString);
        try
        {
            bd.Open();
        }
        catch (MySqlException ex)
        {
            Error(w, 18456, 14, "Login failed for user '" + usuario + "'. " + ex.Message);
            Done(w, 0xFD, 2, 0);
            return null;
        }
        tamano = BitConverter.ToInt32(d, 8);
        EnvChange(w, 1, Texto(baseDatos), Texto("master"));
        EnvChange(w, 7, new byte[] { 5 }.Concat(Intercalacion).ToArray(), new byte[] { 0 });
        EnvChange(w, 4, Texto(tamano.ToString()), Texto("4096"));
        var programa = Texto("SqlServer stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(programa.Length + 9));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        w.Write(programa);
        w.Write(new byte[] { 16, 0, 0, 0 });
        Done(w, 0xFD, 0, 0);
        return bd;
    }

    // A SQL batch runs as written, without the options that SqlClient adds for AddWithKey fills.
    static void Lote(MySqlConnection bd, string sql, BinaryWriter w)
    {
        foreach (var opcion in new[] { " SET FMTONLY OFF;", " SET NO_BROWSETABLE ON;", " SET NO_BROWSETABLE OFF;" })
        {
            sql = sql.Replace(opcion, "");
        }
        if (sql.Trim() == "")
        {
            Done(w, 0xFD, 0, 0);
            return;
        }
        Ejecutar(new MySqlCommand(sql, bd), w, false);
    }

    // A procedure call: SQL Server binds parameters by name, MariaDB's CALL by position.
    static void Rpc(MySqlConnection bd, byte[] d, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(d));
        r.ReadBytes(r.ReadInt32() - 4);
        string nombre = U.GetString(r.ReadBytes(r.ReadUInt16() * 2));
        r.ReadUInt16();
        var valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        int recibidos = 0;
        while (r.BaseStream.Position < d.Length)
        {
            string parametro = U.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@');
            r.ReadByte();
            valores[parametro] = LeerValor(r);
            recibidos++;
        }
        var consulta = new MySqlCommand("SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() " +
            "AND SPECIFIC_NAME = @nombre AND ROUTINE_TYPE = 'PROCEDURE' ORDER BY ORDINAL_POSITION", bd);
        consulta.Parameters.AddWithValue("@nombre", nombre);
        var orden = new List<string>();
        using (var l = consulta.ExecuteReader())
        {
            while (l.Read()) orden.Add(l.GetString(0));
        }
        // As on SQL Server, a call with more arguments than the procedure has fails: MariaDB counts them.
        int argumentos = Math.Max(orden.Count, recibidos);
        var llamada = new MySqlCommand("CALL `" + nombre.Replace("`", "``") + "`(" + string.Join(", ", Enumerable.Range(0, argumentos).Select(i => "@p" + i)) + ")", bd);
        for (int i = 0; i < argumentos; i++)
        {
            // A sent parameter whose name the procedure lacks is not bound by name, and a
            // procedure parameter that was not sent gets NULL, where SQL Server rejects such a
            // call.
            llamada.Parameters.AddWithValue("@p" + i, i < orden.Count ? valores.GetValueOrDefault(orden[i], DBNull.Value) : DBNull.Value);
        }
        Ejecutar(llamada, w, true);
    }

    static object LeerValor(BinaryReader r)
    {
        byte tipo = r.ReadByte();
        if (tipo == 0xE7)
        {
            r.ReadBytes(7);
            int bytes = r.ReadUInt16();
            return bytes == 0xFFFF ? DBNull.Value : U.GetString(r.ReadBytes(bytes));
        }
        byte escala = 0;
        if (tipo == 0x6A || tipo == 0x6C) escala = r.ReadBytes(3)[2];
        else r.ReadByte();
        var v = r.ReadBytes(r.ReadByte());
        if (v.Length == 0) return DBNull.Value;
        switch (tipo)
        {
            case 0x26: return v.Length == 8 ? BitConverter.ToInt64(v) : v.Length == 4 ? BitConverter.ToInt32(v) : v.Length == 2 ? BitConverter.ToInt16(v) : v[0];
            case 0x68: return v[0] != 0;
            case 0x6D: return v.Length == 8 ? BitConverter.ToDouble(v) : BitConverter.ToSingle(v);
            case 0x6F: return Base1900.AddDays(BitConverter.ToInt32(v)).AddMilliseconds(BitConverter.ToUInt32(v, 4) / 0.3);
            default:
                var n = new byte[16];
                Array.Copy(v, 1, n, 0, v.Length - 1);
                return new decimal(BitConverter.ToInt32(n), BitConverter.ToInt32(n, 4), BitConverter.ToInt32(n, 8), v[0] == 0, escala);
        }
    }

    // Each result set goes back with its columns, rows and count; a procedure's end with its status.
    static void Ejecutar(MySqlCommand comando, BinaryWriter w, bool procedimiento)
    {
        using var r = comando.ExecuteReader();
        do
        {
            if (r.FieldCount == 0) continue;
            var columnas = r.GetColumnSchema();
            Columnas(w, columnas);
            long filas = 0;
            for (; r.Read(); filas++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columnas.Count; i++) Valor(w, columnas[i], r.GetValue(i));
            }
            Done(w, procedimiento ? (byte)0xFF : (byte)0xFD, 0x11, filas);
        } while (r.NextResult());
        if (procedimiento)
        {
            // The return status is always 0, whereas SQL Server sends the value the procedure
            // returned.
            w.Write((byte)0x79);
            w.Write(0);
        }
        Done(w, procedimiento ? (byte)0xFE : (byte)0xFD, (ushort)(r.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(r.RecordsAffected, 0));
    }

    static byte Clase(DbColumn c)
    {
        var codigo = Type.GetTypeCode(c.DataType);
        if (codigo == TypeCode.Boolean) return 0x68;
        if (codigo >= TypeCode.SByte && codigo <= TypeCode.UInt64) return 0x26;
        if (codigo == TypeCode.Single || codigo == TypeCode.Double) return 0x6D;
        if (codigo == TypeCode.Decimal) return 0x6A;
        return codigo == TypeCode.DateTime ? (byte)0x6F : (byte)0xE7;
    }

    static byte Largo(DbColumn c)
    {
        var codigo = Type.GetTypeCode(c.DataType);
        // Integer columns from SByte to UInt16 go out as 4-byte ints and UInt32 and up as 8-byte,
        // where SQL Server keeps tinyint and smallint at 1 and 2 bytes.
        return Clase(c) == 0x26 ? (byte)(codigo >= TypeCode.UInt32 ? 8 : 4) : Clase(c) == 0x68 ? (byte)1 : (byte)8;
    }

    // SqlClient reads a column that is not nullable in the fixed-length form of its type.
    static bool Fijo(DbColumn c)
    {
        return c.AllowDBNull == false && Clase(c) != 0x6A && Clase(c) != 0xE7;
    }

    // COLMETADATA, then the base table and key columns (TABNAME, COLINFO) for keyed fills.
    static void Columnas(BinaryWriter w, ReadOnlyCollection<DbColumn> columnas)
    {
        w.Write((byte)0x81);
        w.Write((ushort)columnas.Count);
        foreach (var c in columnas)
        {
            w.Write(0);
            w.Write((ushort)(c.AllowDBNull == false ? 0 : 1));
            if (Fijo(c)) w.Write(Clase(c) == 0x26 ? (Largo(c) == 8 ? (byte)0x7F : (byte)0x38) : Clase(c) == 0x68 ? (byte)0x32 : Clase(c) == 0x6D ? (byte)0x3E : (byte)0x3D);
            else
            {
                w.Write(Clase(c));
                if (Clase(c) == 0x6A) w.Write(new byte[] { 17, (byte)Math.Min(c.NumericPrecision ?? 38, 38), (byte)(c.NumericScale ?? 0) });
                else if (Clase(c) == 0xE7)
                {
                    // Each text column is declared as nvarchar of 8000 bytes with one fixed
                    // collation, where SQL Server reports each column's own length and collation.
                    w.Write((ushort)8000);
                    w.Write(Intercalacion);
                }
                else w.Write(Largo(c));
            }
            w.Write(Texto(c.ColumnName));
        }
        string tabla = columnas.Select(c => c.BaseTableName).FirstOrDefault(t => !string.IsNullOrEmpty(t));
        if (tabla == null) return;
        w.Write((byte)0xA4);
        w.Write((ushort)(3 + tabla.Length * 2));
        w.Write((byte)1);
        w.Write((ushort)tabla.Length);
        w.Write(U.GetBytes(tabla));
        w.Write((byte)0xA5);
        w.Write((ushort)(columnas.Count * 3));
        for (int i = 0; i < columnas.Count; i++)
        {
            bool propia = columnas[i].BaseTableName == tabla;
            w.Write(new byte[] { (byte)(i + 1), (byte)(propia ? 1 : 0), (byte)(!propia ? 4 : columnas[i].IsKey == true ? 8 : 0) });
        }
    }

    static void Valor(BinaryWriter w, DbColumn c, object v)
    {
        byte clase = Clase(c);
        if (v is DBNull)
        {
            if (clase == 0xE7) w.Write((ushort)0xFFFF);
            else w.Write((byte)0);
            return;
        }
        if (clase != 0xE7 && !Fijo(c)) w.Write(clase == 0x6A ? (byte)17 : Largo(c));
        if (clase == 0x26 && Largo(c) == 8) w.Write(Convert.ToInt64(v));
        else if (clase == 0x26) w.Write(Convert.ToInt32(v));
        else if (clase == 0x68) w.Write((bool)v);
        else if (clase == 0x6D) w.Write(Convert.ToDouble(v));
        else if (clase == 0x6F)
        {
            var f = (DateTime)v;
            w.Write((f.Date - Base1900).Days);
            w.Write((uint)Math.Round(f.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else if (clase == 0x6A)
        {
            var d = (decimal)v;
            var bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, c.NumericScale ?? 0)));
            w.Write((byte)(d < 0 ? 0 : 1));
            w.Write(bits[0]);
            w.Write(bits[1]);
            w.Write(bits[2]);
            w.Write(0);
        }
        else
        {
            var s = U.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
            w.Write((ushort)s.Length);
            w.Write(s);
        }
    }

    static byte[] Texto(string s)
    {
        return new[] { (byte)s.Length }.Concat(U.GetBytes(s)).ToArray();
    }

    static void EnvChange(BinaryWriter w, byte tipo, byte[] nuevo, byte[] viejo)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + nuevo.Length + viejo.Length));
        w.Write(tipo);
        w.Write(nuevo);
        w.Write(viejo);
    }

    static void Error(BinaryWriter w, int numero, byte clase, string mensaje)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(14 + mensaje.Length * 2));
        w.Write(numero);
        w.Write(new byte[] { 1, clase });
        w.Write((ushort)mensaje.Length);
        w.Write(U.GetBytes(mensaje));
        w.Write(new byte[] { 0, 0 });
        w.Write(1);
    }

    static void Done(BinaryWriter w, byte token, ushort estado, long filas)
    {
        w.Write(token);
        w.Write(estado);
        w.Write((ushort)0);
        w.Write(filas);
    }
}
