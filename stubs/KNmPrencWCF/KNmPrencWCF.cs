// Stand-in for the Valrevia application server (KNmPrencWCF), which is not in this repository.
// It answers from what each call sends and from what its session or this server was sent before;
// it runs no SQL and keeps the MIDAS providers' data in memory.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KNmPrencBD.ServiceReference;

namespace KNmPrencWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmPrencWCF : IKNmPrencWCF
    {
        private class Proveedor
        {
            public object Delta;
            public object Params;
        }

        private static readonly ConcurrentDictionary<string, Proveedor> Proveedores = new ConcurrentDictionary<string, Proveedor>();

        private string usuario;
        private object empresa;

        public static ServiceHost Abrir(int puerto)
        {
            var host = new ServiceHost(typeof(KNmPrencWCF));
            host.AddServiceEndpoint(typeof(IKNmPrencWCF), new NetTcpBinding(SecurityMode.Transport), "net.tcp://127.0.0.1:" + puerto + "/KNmPrencWCF");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 8523;
            var host = Abrir(puerto);
            Console.WriteLine("KNmPrencWCF escuchando en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Sesion()
        {
            if (usuario == null)
            {
                throw new FaultException("Sesión no iniciada");
            }
        }

        private static Proveedor Guardar(string ProviderName)
        {
            return Proveedores.GetOrAdd(ProviderName, nombre => new Proveedor());
        }

        private static Proveedor Buscar(string ProviderName)
        {
            Proveedor proveedor;
            return Proveedores.TryGetValue(ProviderName, out proveedor) ? proveedor : new Proveedor();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = pDataIN.Length > 0 ? pDataIN[0] as string : null;
            string password = pDataIN.Length > 1 ? pDataIN[1] as string : null;

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                pDataOUT = new object[0];
                pStError = "Falta el usuario o la contraseña";
                return 1;
            }

            usuario = user;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Sesion();
            empresa = pDataIN[0];
        }

        public DateTime BuscarFechaServidor()
        {
            Sesion();
            return DateTime.Now;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Sesion();

            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pDataOUT = new object[0];
                pStError = "La sentencia SQL está vacía";
                return 1;
            }

            pDataOUT = new object[] { empresa, pDataIN[0] };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Sesion();
            pDataOUT = pArrPrograma.Select(programa => (object)(programa + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Sesion();
            return pDataIN.Length;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Sesion();
            Console.WriteLine("Salida del programa " + pStCodProg + " del usuario " + usuario);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Sesion();
            Guardar(ProviderName).Delta = Delta;
            ErrorCount = 0;
            return null;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Sesion();
            Guardar(ProviderName).Params = Params;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Sesion();
            object delta = Buscar(ProviderName).Delta;
            RecsOut = delta == null ? 0 : 1;
            return delta;
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Sesion();
            return Buscar(ProviderName).Params;
        }

        public object AS_GetProviderNames()
        {
            Sesion();
            return string.Join(",", Proveedores.Keys);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Sesion();
            return Data[0];
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Sesion();
            return Row;
        }
    }
}
