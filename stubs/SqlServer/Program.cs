// Stand-in for SQL Server, used where no SQL Server can be had. It speaks the part of TDS 7.4 that the
// service's SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batches and sp_executesql RPC
// calls) and hands each statement unchanged to SQLite, which keeps the data in a file.
// Usage: SqlServer PORT SQLITEFILE [FILE.sql ...]; the .sql files run once at start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

/// <summary>
/// Serves each accepted client on its own background thread with its own SQLite connection. A
/// request is read as one message, joining packets until the end-of-message bit. The reply is built
/// in a buffer, then sent back cut into packets of at most 4096 bytes. SQLite columns are sent as
/// int, datetime, decimal or nvarchar, chosen by their declared type name.
/// </summary>
internal static class Program
{
  private const int PacketSize = 4096;
  private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
  private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
  private static string _connectionString;

  private static void Main(string[] args)
  {
    _connectionString = "Data Source=" + args[1];
    using (var connection = new SqliteConnection(_connectionString))
    {
      connection.Open();
      for (int i = 2; i < args.Length; i++)
      {
        using (var command = new SqliteCommand(File.ReadAllText(args[i]), connection))
        {
          command.ExecuteNonQuery();
        }
      }
    }

    // Binds to loopback only, whereas SQL Server listens on the addresses it is configured for.
    var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
    listener.Start();
    Console.WriteLine("SQL Server (stand-in) ouvindo na porta " + args[0] + ", dados em " + args[1]);
    while (true)
    {
      var client = listener.AcceptTcpClient();
      new Thread(() => Serve(client)) { IsBackground = true }.Start();
    }
  }

  private static void Serve(TcpClient client)
  {
    using (client)
    using (var stream = client.GetStream())
    using (var connection = new SqliteConnection(_connectionString))
    {
      connection.Open();
      try
      {
        byte type;
        byte[] message;
        while ((message = ReadMessage(stream, out type)) != null)
        {
          var response = new MemoryStream();
          var writer = new BinaryWriter(response, Encoding.Unicode);
          switch (type)
          {
            case 0x12: // PRELOGIN: VERSION, then ENCRYPTION = not supported
              writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
              break;
            case 0x10: // LOGIN7: any login is taken
              WriteLogin(writer);
              break;
            case 0x01: // SQL batch
              Run(writer, connection, Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), new List<SqliteParameter>());
              break;
            case 0x03: // RPC
              RunRpc(writer, connection, message);
              break;
            default:
              WriteError(writer, "Tipo de pacote TDS não suportado: " + type);
              break;
          }

          writer.Flush();
          WriteMessage(stream, response.ToArray());
        }
      }
      catch (IOException)
      {
      }
    }
  }

  private static byte[] ReadMessage(Stream stream, out byte type)
  {
    var message = new MemoryStream();
    var header = new byte[8];
    type = 0;
    do
    {
      if (!ReadExactly(stream, header))
      {
        return null;
      }

      type = header[0];
      var payload = new byte[((header[2] << 8) | header[3]) - 8];
      if (!ReadExactly(stream, payload))
      {
        return null;
      }

      message.Write(payload, 0, payload.Length);
    } while ((header[1] & 0x01) == 0);

    return message.ToArray();
  }

  private static bool ReadExactly(Stream stream, byte[] buffer)
  {
    for (int read = 0, n; read < buffer.Length; read += n)
    {
      if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
      {
        return false;
      }
    }

    return true;
  }

  private static void WriteMessage(Stream stream, byte[] message)
  {
    byte packetId = 1;
    int offset = 0;
    do
    {
      int length = Math.Min(PacketSize - 8, message.Length - offset);
      bool last = offset + length == message.Length;
      stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
      stream.Write(message, offset, length);
      offset += length;
    } while (offset < message.Length);
  }

  private static void WriteLogin(BinaryWriter writer)
  {
    var name = "SQLite stand-in";
    writer.Write((byte)0xAD); // LOGINACK
    writer.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
    writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
    WriteBVarChar(writer, name);
    writer.Write(new byte[] { 11, 0, 0, 0 });

    writer.Write((byte)0xE3); // ENVCHANGE packet size
    var size = PacketSize.ToString(CultureInfo.InvariantCulture);
    // Reports 4096 as both the new and the old packet size, whatever LOGIN7 asked for; SQL Server
    // takes the size the client requests.
    writer.Write((ushort)(1 + 2 * (1 + size.Length * 2)));
    writer.Write((byte)4);
    WriteBVarChar(writer, size);
    WriteBVarChar(writer, size);

    writer.Write((byte)0xE3); // ENVCHANGE collation
    writer.Write((ushort)(1 + 1 + Collation.Length + 1));
    writer.Write((byte)7);
    writer.Write((byte)Collation.Length);
    writer.Write(Collation);
    writer.Write((byte)0);

    WriteDone(writer, 0, 0);
  }

  private static int AllHeadersLength(byte[] message)
  {
    return BitConverter.ToInt32(message, 0);
  }

  /// <summary>
  /// Reads a call to sp_executesql: the statement, the parameter list (not needed, as each value
  /// comes with its name and type) and then the named values.
  /// </summary>
  private static void RunRpc(BinaryWriter writer, SqliteConnection connection, byte[] message)
  {
    var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
    reader.BaseStream.Position = AllHeadersLength(message);
    var nameLength = reader.ReadUInt16();
    var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString(CultureInfo.InvariantCulture) : ReadString(reader, nameLength);
    reader.ReadUInt16(); // option flags
    // Only sp_executesql, by name or by its procedure id 10, is run. SQL Server runs any
    // procedure; here every other one gets an error.
    if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
    {
      WriteError(writer, "Procedimento não suportado: " + procedure);
      return;
    }

    string statement = null;
    var parameters = new List<SqliteParameter>();
    for (int index = 0; reader.BaseStream.Position < message.Length; index++)
    {
      var name = ReadString(reader, reader.ReadByte());
      reader.ReadByte(); // status flags
      var value = ReadValue(reader);
      if (index == 0)
      {
        statement = (string)value;
      }
      else if (index > 1)
      {
        parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
      }
    }

    Run(writer, connection, statement, parameters);
  }

  /// <summary>
  /// Reads TYPE_INFO and the value that follows it, for int, nvarchar, datetime and decimal.
  /// </summary>
  private static object ReadValue(BinaryReader reader)
  {
    var type = reader.ReadByte();
    switch (type)
    {
      case 0x26: // INTN
      {
        reader.ReadByte();
        var length = reader.ReadByte();
        return length == 0 ? null : length == 8 ? reader.ReadInt64() : length == 4 ? reader.ReadInt32() : length == 2 ? reader.ReadInt16() : (object)reader.ReadByte();
      }
      case 0xE7: // NVARCHAR
      {
        reader.ReadUInt16();
        reader.ReadBytes(5);
        var length = reader.ReadUInt16();
        return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
      }
      case 0x6F: // DATETIMN
      {
        reader.ReadByte();
        var length = reader.ReadByte();
        if (length == 0)
        {
          return null;
        }

        var days = reader.ReadInt32();
        return BaseDate.AddDays(days).AddMilliseconds(Math.Round(reader.ReadUInt32() / 0.3));
      }
      case 0x6A: // DECIMALN
      case 0x6C: // NUMERICN
      {
        reader.ReadBytes(2);
        var scale = reader.ReadByte();
        var length = reader.ReadByte();
        if (length == 0)
        {
          return null;
        }

        var positive = reader.ReadByte() == 1;
        var magnitude = new byte[16];
        reader.Read(magnitude, 0, length - 1);
        return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
      }
      default:
        throw new NotSupportedException("Tipo de parâmetro TDS não suportado: 0x" + type.ToString("X2"));
    }
  }

  /// <summary>
  /// Runs the statement in SQLite and writes back each result set and the rows affected, or the
  /// error SQLite gives.
  /// </summary>
  private static void Run(BinaryWriter writer, SqliteConnection connection, string statement, List<SqliteParameter> parameters)
  {
    var response = new MemoryStream();
    var body = new BinaryWriter(response, Encoding.Unicode);
    try
    {
      using (var command = new SqliteCommand(statement, connection))
      {
        command.Parameters.AddRange(parameters);
        using (var reader = command.ExecuteReader())
        {
          bool more;
          do
          {
            int rows = reader.FieldCount > 0 ? WriteResult(body, reader) : -1;
            more = reader.NextResult();
            if (rows >= 0 || !more)
            {
              var count = rows >= 0 ? rows : reader.RecordsAffected;
              WriteDone(body, (ushort)((more ? 0x01 : 0) | (count >= 0 ? 0x10 : 0)), Math.Max(count, 0));
            }
          } while (more);
        }
      }

      body.Flush();
      writer.Write(response.ToArray());
    }
    catch (Exception ex) when (ex is SqliteException || ex is FormatException || ex is InvalidCastException)
    {
      WriteError(writer, ex.Message);
    }
  }

  private static int WriteResult(BinaryWriter writer, SqliteDataReader reader)
  {
    var types = new char[reader.FieldCount];
    writer.Write((byte)0x81); // COLMETADATA
    writer.Write((ushort)reader.FieldCount);
    for (int i = 0; i < reader.FieldCount; i++)
    {
      types[i] = TypeOf(reader.GetDataTypeName(i));
      writer.Write(0u); // user type
      writer.Write((ushort)0x0001); // nullable
      switch (types[i])
      {
        case 'i':
          writer.Write(new byte[] { 0x26, 4 });
          break;
        case 't':
          writer.Write(new byte[] { 0x6F, 8 });
          break;
        case 'd':
          // Every decimal-like column is declared as decimal(38,4), and WriteColumn rounds its
          // values to four places. SQL Server sends the column's own precision and scale.
          writer.Write(new byte[] { 0x6A, 17, 38, 4 });
          break;
        default:
          writer.Write((byte)0xE7);
          writer.Write((ushort)8000);
          writer.Write(Collation);
          break;
      }

      WriteBVarChar(writer, reader.GetName(i));
    }

    int rows = 0;
    for (; reader.Read(); rows++)
    {
      writer.Write((byte)0xD1); // ROW
      for (int i = 0; i < types.Length; i++)
      {
        WriteColumn(writer, reader, i, types[i]);
      }
    }

    return rows;
  }

  private static void WriteColumn(BinaryWriter writer, SqliteDataReader reader, int i, char type)
  {
    var isNull = reader.IsDBNull(i);
    switch (type)
    {
      case 'i':
        writer.Write((byte)(isNull ? 0 : 4));
        if (!isNull)
        {
          writer.Write(reader.GetInt32(i));
        }

        break;
      case 't':
        writer.Write((byte)(isNull ? 0 : 8));
        if (!isNull)
        {
          var date = reader.GetDateTime(i);
          writer.Write((date.Date - BaseDate).Days);
          writer.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
        }

        break;
      case 'd':
        writer.Write((byte)(isNull ? 0 : 17));
        if (!isNull)
        {
          var scaled = decimal.Round(reader.GetDecimal(i) * 10000);
          var bits = decimal.GetBits(scaled);
          writer.Write((byte)(scaled < 0 ? 0 : 1));
          writer.Write(bits[0]);
          writer.Write(bits[1]);
          writer.Write(bits[2]);
          writer.Write(0);
        }

        break;
      default:
        if (isNull)
        {
          writer.Write((ushort)0xFFFF);
        }
        else
        {
          var bytes = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
          writer.Write((ushort)bytes.Length);
          writer.Write(bytes);
        }

        break;
    }
  }

  /// <summary>
  /// The TDS type that a column's declared SQLite type is sent as: int, datetime, decimal (scale 4)
  /// or nvarchar.
  /// </summary>
  private static char TypeOf(string declaredType)
  {
    var name = declaredType.ToUpperInvariant();
    return name.Contains("INT") ? 'i' : name.Contains("DATE") || name.Contains("TIME") ? 't'
      : name.Contains("DEC") || name.Contains("NUM") || name.Contains("REAL") ? 'd' : 's';
  }

  private static void WriteDone(BinaryWriter writer, ushort status, long count)
  {
    writer.Write((byte)0xFD);
    writer.Write(status);
    writer.Write((ushort)0);
    writer.Write(count);
  }

  private static void WriteError(BinaryWriter writer, string message)
  {
    writer.Write((byte)0xAA);
    writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
    // Every error goes out as number 50000, state 1 and class 16, where SQL Server sends the
    // actual error's number and severity.
    writer.Write(50000);
    writer.Write((byte)1); // state
    writer.Write((byte)16); // class
    writer.Write((ushort)message.Length);
    writer.Write(Encoding.Unicode.GetBytes(message));
    writer.Write((byte)0); // server name
    writer.Write((byte)0); // procedure name
    writer.Write(0); // line
    WriteDone(writer, 0x02, 0);
  }

  private static void WriteBVarChar(BinaryWriter writer, string value)
  {
    writer.Write((byte)value.Length);
    writer.Write(Encoding.Unicode.GetBytes(value));
  }

  private static string ReadString(BinaryReader reader, int length)
  {
    return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
  }
}
