/*
 * Runs one client session against the application server through KNmPrenc, in the order a client
 * program would. It sets the endpoint first, then logs in. Only if the login succeeds does it
 * choose a company and call the date, SQL and MIDAS provider methods, and it closes the channel at
 * the end. Each step's result is printed to the console.
 */
using System;
using KNmPrencBD;

namespace Example
{
    // Hace la parte de un programa VB6 o Delphi: mono Example.exe [servidor] [puerto] [usuario] [contraseña]
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Arguments are positional, and each missing one falls back to a default, so with no
            // arguments it targets port 8523 on the loopback address.
            string servidor = args.Length > 0 ? args[0] : "127.0.0.1";
            string puerto = args.Length > 1 ? args[1] : "8523";
            string usuario = args.Length > 2 ? args[2] : "valrevia";
            string clave = args.Length > 3 ? args[3] : "secreto";

            var prenc = new KNmPrenc();
            prenc.Set_Appserver(servidor, puerto);

            object datos;
            string error;
            int login = prenc.ProgramLogin(new object[] { usuario, clave }, out datos, out error);
            Console.WriteLine("ProgramLogin: " + login + " " + error);
            // A nonzero result means the login was refused, so the program ends before making
            // calls that need a session.
            if (login != 0)
            {
                return;
            }

            prenc.AsignaEmpresa(new object[] { "01" });
            Console.WriteLine("AsignaEmpresa: 01");
            Console.WriteLine("BuscarFechaServidor: " + prenc.BuscarFechaServidor());

            int sql = prenc.EjecutarSQL(new object[] { "SELECT * FROM CLIENTES" }, out datos, out error);
            Console.WriteLine("EjecutarSQL: " + sql + " " + string.Join(" | ", (object[])datos) + " " + error);

            object owner = "";
            int errores;
            // owner starts as an empty string and is passed by reference to both provider calls,
            // so any OwnerData returned by the first call is sent to the second.
            object aplicado = prenc.AS_ApplyUpdates("dspClientes", "delta de clientes", -1, out errores, ref owner);
            // The tests expect AS_ApplyUpdates to give DBNull.Value when the server returns
            // nothing, so that case is printed as text.
            Console.WriteLine("AS_ApplyUpdates: " + (aplicado is DBNull ? "DBNull" : aplicado) + ", errores " + errores);

            // Params starts as DBNull.Value, one of the three forms the tests pass to
            // AS_GetRecords, along with a single value or an array.
            object parametros = DBNull.Value;
            int registros;
            object leido = prenc.AS_GetRecords("dspClientes", -1, out registros, 0, null, ref parametros, ref owner);
            Console.WriteLine("AS_GetRecords: " + leido + ", registros " + registros);

            // After Dispose the tests expect every further call to throw COMException, so this is
            // the last call.
            prenc.Dispose();
            Console.WriteLine("Dispose: canal cerrado");
        }
    }
}
