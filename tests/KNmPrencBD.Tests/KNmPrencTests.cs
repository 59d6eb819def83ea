/*
 * Integration tests for KNmPrenc that host the stub server in this process on a free loopback port
 * and call it over a real net.tcp channel. KNmPrencTests shares one Servidor per class but gets a
 * new KNmPrenc, and so a new server session, for each test. Most tests log in first with Entrar,
 * because the stub faults any call made without a session. ReconexionTests build their own
 * Servidor and close and reopen its host to check how the client reconnects. Parallel runs are
 * disabled because one test swaps the process-wide Console.Out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmPrencBD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmPrencBD.Tests
{
    // Aloja el servidor de aplicaciones sustituto (stubs/KNmPrencWCF) en este proceso, en un puerto libre.
    public class Servidor : IDisposable
    {
        /// <summary>
        /// The port is chosen once per Servidor, so Abrir can reopen the host on the same port the
        /// client already points to.
        /// </summary>
        public readonly string Puerto = PuertoLibre().ToString();
        public ServiceHost Host;

        public Servidor()
        {
            Abrir();
        }

        public void Abrir()
        {
            // Each call opens a new ServiceHost. Provider data lives in the stub's static
            // dictionary, so it survives a close and reopen.
            Host = KNmPrencWCF.KNmPrencWCF.Abrir(int.Parse(Puerto));
        }

        /// <summary>
        /// Only sets the endpoint and does not log in; tests that need a session call Entrar
        /// afterwards.
        /// </summary>
        public KNmPrenc Conectar()
        {
            var prenc = new KNmPrenc();
            prenc.Set_Appserver("127.0.0.1", Puerto);
            return prenc;
        }

        /// <summary>
        /// The stub accepts any non-empty user and password, so this succeeds for whatever user
        /// name is passed.
        /// </summary>
        public static void Entrar(KNmPrenc prenc, string usuario = "ana")
        {
            object datos;
            string error;
            Assert.Equal(0, prenc.ProgramLogin(new object[] { usuario, "secreto" }, out datos, out error));
        }

        public void Dispose()
        {
            // Abort ends the host at once instead of waiting for open sessions to close.
            Host.Abort();
        }

        private static int PuertoLibre()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped so the host can
            // bind that port.
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto;
        }
    }

    public class KNmPrencTests : IClassFixture<Servidor>, IDisposable
    {
        private readonly KNmPrenc prenc;
        private object datos;
        private string error;
        /// <summary>
        /// owner is passed by reference, so a value set in one call carries over to the next call
        /// in the same test.
        /// </summary>
        private object owner = "";
        private int cuenta;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own client and its own
        /// per-session server instance.
        /// </summary>
        public KNmPrencTests(Servidor servidor)
        {
            prenc = servidor.Conectar();
        }

        public void Dispose()
        {
            // This also runs after Dispose_cierra_el_canal has already disposed the client, so a
            // second Dispose must not throw.
            prenc.Dispose();
        }

        [Fact]
        public void Set_Appserver_abre_el_canal_y_ProgramLogin_entra()
        {
            Assert.Equal(0, prenc.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void ProgramLogin_rechazado_devuelve_1_con_el_texto_del_servidor()
        {
            // An empty password makes the stub return 1 with its message; the test expects both to
            // reach the caller unchanged.
            Assert.Equal(1, prenc.ProgramLogin(new object[] { "ana", "" }, out datos, out error));
            Assert.Equal("Falta el usuario o la contraseña", error);
        }

        [Fact]
        public void AsignaEmpresa_queda_en_la_sesion()
        {
            Servidor.Entrar(prenc);

            prenc.AsignaEmpresa(new object[] { "07" });

            prenc.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error);
            // The stub puts the session's company first in EjecutarSQL's output, which shows that
            // AsignaEmpresa stayed in the same session.
            Assert.Equal("07", ((object[])datos)[0]);
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_la_fecha_del_servidor()
        {
            Servidor.Entrar(prenc);

            // The server runs in this process, so its clock is the local one; the range allows one
            // minute either way.
            Assert.InRange(prenc.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void EjecutarSQL_devuelve_0_o_1_con_el_error()
        {
            Servidor.Entrar(prenc);

            Assert.Equal(0, prenc.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Assert.Equal("SELECT 1", ((object[])datos)[1]);

            Assert.Equal(1, prenc.EjecutarSQL(new object[] { "" }, out datos, out error));
            Assert.Equal("La sentencia SQL está vacía", error);
        }

        [Fact]
        public void Generic_reenvia_y_DBNull_viaja_como_cadena_vacia()
        {
            Servidor.Entrar(prenc);

            Assert.Equal(2, prenc.Generic(new object[] { "a", 5 }, out datos));
            Assert.Equal(new object[] { "a", 5 }, datos);

            // The stub returns its input and its input's length, so 1 and {""} show that the
            // client sends DBNull.Value as a one-item array holding an empty string.
            Assert.Equal(1, prenc.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_devuelve_las_rutas()
        {
            Servidor.Entrar(prenc);

            prenc.BuscarPathProgramaArreglo(new object[] { "VENTAS", "STOCK" }, "-e 07", "A", "ana", out datos);

            Assert.Equal(new object[] { "VENTAS.exe -e 07", "STOCK.exe -e 07" }, datos);
        }

        [Fact]
        public void ActualizarSalidas_llega_al_servidor()
        {
            Servidor.Entrar(prenc, "luis");
            // The stub writes to Console.Out in this process, so output is captured here and
            // restored in finally even if the call fails.
            var consola = Console.Out;
            var salida = new StringWriter();
            Console.SetOut(salida);
            try
            {
                prenc.ActualizarSalidas("VENTAS");
            }
            finally
            {
                Console.SetOut(consola);
            }

            // The user name comes from the session that Entrar opened with a different user than
            // the other tests use.
            Assert.Contains("Salida del programa VENTAS del usuario luis", salida.ToString());
        }

        [Fact]
        public void GenerarRMT_devuelve_la_cuenta_del_servidor()
        {
            Servidor.Entrar(prenc);

            Assert.Equal(3, prenc.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void AS_ApplyUpdates_sin_respuesta_devuelve_DBNull()
        {
            Servidor.Entrar(prenc);
            owner = "dueño";

            // The stub returns null here; the test expects the client to turn that into
            // DBNull.Value and to return OwnerData unchanged.
            Assert.Equal(DBNull.Value, prenc.AS_ApplyUpdates("dspAplicar", new byte[] { 1, 2 }, -1, out cuenta, ref owner));
            Assert.Equal(0, cuenta);
            Assert.Equal("dueño", owner);
        }

        [Fact]
        public void AS_GetRecords_acepta_DBNull_un_valor_o_un_arreglo_en_Params()
        {
            Servidor.Entrar(prenc);
            // Stores "registros" as the provider's delta, which the stub's AS_GetRecords returns
            // with a RecsOut of 1.
            prenc.AS_ApplyUpdates("dspLeer", "registros", -1, out cuenta, ref owner);

            foreach (object valor in new object[] { DBNull.Value, "uno", new object[] { "a", 2 } })
            {
                object parametros = valor;

                Assert.Equal("registros", prenc.AS_GetRecords("dspLeer", -1, out cuenta, 0, null, ref parametros, ref owner));
                Assert.Equal(1, cuenta);
                // For each of the three forms, Params is expected to come back as an empty string.
                Assert.Equal("", parametros);
            }
        }

        [Fact]
        public void AS_GetProviderNames_y_AS_GetParams_devuelven_lo_guardado()
        {
            Servidor.Entrar(prenc);
            // AS_Execute stores Params under the provider name in the stub's static dictionary.
            // AS_GetProviderNames joins those names with commas, hence the Split.
            object parametros = "desde=2026";

            prenc.AS_Execute("dspParams", "UPDATE", ref parametros, ref owner);

            Assert.Equal("desde=2026", prenc.AS_GetParams("dspParams", ref owner));
            Assert.Contains("dspParams", ((string)prenc.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_DataRequest_y_AS_RowRequest_reenvian()
        {
            Servidor.Entrar(prenc);

            Assert.Equal("dato", prenc.AS_DataRequest("dsp", new object[] { "dato" }));
            // DBNull.Value travels as {""} as it does with Generic, and the stub returns the first
            // item, so an empty string is expected.
            Assert.Equal("", prenc.AS_DataRequest("dsp", DBNull.Value));
            Assert.Equal("fila", prenc.AS_RowRequest("dsp", "fila", 1, ref owner));
        }

        [Fact]
        public void AS_Execute_devuelve_Params_y_OwnerData()
        {
            Servidor.Entrar(prenc);
            object parametros = new byte[] { 7 };
            owner = 42;

            prenc.AS_Execute("dspEjecutar", "DELETE", ref parametros, ref owner);

            // The stub leaves its ref arguments alone, so both are expected to come back as they
            // were sent.
            Assert.Equal(new byte[] { 7 }, parametros);
            Assert.Equal(42, owner);
        }

        [Fact]
        public void Sin_sesion_el_error_del_servidor_llega_como_COMException()
        {
            // With no login, the stub throws a FaultException, and the client is expected to raise
            // COMException with the same message text.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => prenc.BuscarFechaServidor()).Message);
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => prenc.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error)).Message);
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => prenc.AS_GetParams("dsp", ref owner)).Message);
        }

        [Fact]
        public void Dispose_cierra_el_canal()
        {
            Servidor.Entrar(prenc);

            // A call after Dispose is expected to throw rather than reconnect.
            prenc.Dispose();

            Assert.Throws<COMException>(() => prenc.Generic(new object[] { "a" }, out datos));
        }
    }

    public class ReconexionTests
    {
        private object datos;
        private string error;
        private object owner = "";
        private int cuenta;

        [Fact]
        public void Tras_caer_la_sesion_reconecta_y_entra_de_nuevo()
        {
            using (var servidor = new Servidor())
            {
                var prenc = servidor.Conectar();
                Servidor.Entrar(prenc);
                // Stores "antes" in the stub's static provider data before the host restarts.
                prenc.AS_ApplyUpdates("dspReconexion", "antes", -1, out cuenta, ref owner);

                // A new host means a new session with no user. EjecutarSQL returning 0 therefore
                // shows the client logged in again on its own.
                servidor.Host.Close();
                servidor.Abrir();

                Assert.Equal(0, prenc.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));

                servidor.Host.Close();
                servidor.Abrir();

                object parametros = DBNull.Value;
                // The delta stored before the first restart still comes back after the second,
                // because provider data outlives each host.
                Assert.Equal("antes", prenc.AS_GetRecords("dspReconexion", -1, out cuenta, 0, "", ref parametros, ref owner));
                prenc.Dispose();
            }
        }

        [Fact]
        public void Reconexion_con_login_rechazado_o_sin_respuesta_lanza_COMException()
        {
            using (var servidor = new Servidor())
            {
                var prenc = servidor.Conectar();
                // The empty credentials are refused, and the result is ignored. The client still
                // keeps them for a later reconnection.
                prenc.ProgramLogin(new object[] { "", "" }, out datos, out error);

                servidor.Host.Close();
                servidor.Abrir();

                // The reconnection repeats the refused login, and the test expects its error text
                // as the COMException message.
                Assert.Equal("Falta el usuario o la contraseña", Assert.Throws<COMException>(() => prenc.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error)).Message);

                // En el puerto queda algo que acepta la conexión y la corta: el nuevo login no llega al servidor.
                servidor.Host.Close();
                // Binds the port the closed host has just freed.
                var escucha = new TcpListener(IPAddress.Loopback, int.Parse(servidor.Puerto));
                escucha.Start();
                // Accepts one connection and closes it at once, so the channel connects but never
                // gets a reply.
                escucha.AcceptTcpClientAsync().ContinueWith(conexion => conexion.Result.Close());

                Assert.Throws<COMException>(() => prenc.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
                escucha.Stop();
                prenc.Dispose();
            }
        }

        [Fact]
        public void Sin_servidor_ProgramLogin_devuelve_0_con_el_error_y_Generic_lanza_COMException()
        {
            var servidor = new Servidor();
            var prenc = servidor.Conectar();
            Servidor.Entrar(prenc);
            // The host is closed and not reopened, so nothing listens on the port anymore.
            servidor.Host.Close();

            // With no server, ProgramLogin is expected to return 0 yet still fill in an error
            // text, while Generic is expected to throw.
            Assert.Equal(0, prenc.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            Assert.NotEmpty(error);
            Assert.Throws<COMException>(() => prenc.Generic(new object[] { "a" }, out datos));
        }
    }
}
