/*
 * Exposes a WCF service to COM clients. Each public method casts the COM variants it receives into
 * object arrays, forwards the call through the channel held in com, and converts WCF failures into
 * COMException. Set_Appserver must run before any other call, because it builds that channel and
 * stores the server and port. ProgramLogin then stores the login payload. With those stored values
 * InicializaServer can rebuild the channel and log in again, and several methods do this after a
 * CommunicationException or TimeoutException before retrying their call once. Dispose closes or
 * aborts the channel depending on its state.
 */
using ValreviaDiscovery;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceModel;

namespace KNmPrencBD
{
    /// <summary>
    /// AutoDual exposes all public methods, including the Midas.IAppServer members, to COM through
    /// a generated dual class interface, and the ProgId lets late-bound callers create the object
    /// by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("715B732B-12A6-42B0-885A-240A2B2631C0")]
    [ProgId("KNmPrencBD.KNmPrenc")]
    [ComVisible(true)]
    public class KNmPrenc : IKNmPrenc, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs, so any earlier call fails with a null reference that the
        /// general catch turns into a COMException.
        /// </summary>
        private ServiceReference.IKNmPrencWCF com;

        /// <summary>
        /// Last payload passed to ProgramLogin, replayed by InicializaServer to log in again on a
        /// new channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receive the output and error text of the replayed login, which InicializaServer inspects
        /// to decide whether reconnecting failed.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint from the last Set_Appserver call, reused whenever the channel is rebuilt.
        /// </summary>
        private string g_server;
        private string g_port;
        /// <summary>
        /// Fixed text reported after the exception type name when a timeout or lost connection is
        /// not retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmPrenc()
        {

        }

        /// <summary>
        /// Retries once after reconnecting on either a CommunicationException or a
        /// TimeoutException. If the retry also throws, that exception leaves unwrapped, because
        /// sibling catch clauses do not handle exceptions raised inside a catch block.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result = null;

            try
            {
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is returned as DBNull.Value, which COM marshals as a Null variant
                // rather than Empty.
                if (result == null)
                {
                    return DBNull.Value;
                }

                return result;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this handler has to stay
                // ahead of that one, and a service-side fault is reported without reconnecting.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                var result2 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result2 == null)
                {
                    return DBNull.Value;
                }

                return result2;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                var result3 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result3 == null)
                {
                    return DBNull.Value;
                }

                return result3;
            }
            catch(Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalises the COM inputs before the call. A null CommandText becomes an empty string,
        /// and Params is always sent as an array, wrapped in one element when it is not one
        /// already. For example, a lone integer 5 is sent as {5}, and DBNull as {""}.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            if (Params is DBNull)
            {
                Params = "";
            }
            

            object[] Params2;
            object result;
            if (Params is object[] && !(Params is DBNull))
            {               
                Params2 = (object[])Params;
            }
            else
            {
                Params2 = new object[1];
                Params2[0] = Params;
            }

            try
            {                                
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                // The caller's Params is reset to an empty string, so values the service writes
                // back into Params2 are not returned to COM.
                Params = "";
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Same single retry as AS_ApplyUpdates, sending the same Params2 array again.
                InicializaServer();
                var result2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return result2;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                var result3 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Params2, ref OwnerData);
                Params = "";
                return result3;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object array. The cast sits outside the try, so any other
        /// variant raises an InvalidCastException that reaches the caller unwrapped. DBNull is sent
        /// as a one-element array holding an empty string.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] Data2;

            if (!(Data is DBNull))
            {
                Data2 = (object[])Data;
            }
            else
            {
                Data2 = new object[1];
                Data2[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, Data2);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Only a lost connection is retried here; a timeout is reported with the
                // inactivity text instead.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, Data2);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as AS_DataRequest: reconnect and retry once on a lost connection, report
        /// timeouts with the inactivity text.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A lost connection is reported with its own message and a timeout with
        /// the inactivity text, while Params and OwnerData pass straight through by reference,
        /// unlike in AS_GetRecords.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's result code. On a lost connection or timeout it does not throw but
        /// returns 0, with p_data_out set to the integer 0 and the exception message in p_txtError;
        /// InicializaServer relies on that integer to detect the failure.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, even if the login then fails, so a later reconnect
                // replays this payload.
                g_data_in = p_data_in;
                // A non-array input throws InvalidCastException here, which the final catch turns
                // into a COMException.
                object[] p_data_in2 = (object[])p_data_in;
                object[] p_data_out2;
                int px = com.ProgramLogin(p_data_in2, out p_data_out2, out p_txtError);
                p_data_out = p_data_out2;
                return px;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull is sent as {""}, and any other non-array input fails the cast before the try,
        /// reaching the caller as an InvalidCastException. Connection losses and timeouts are not
        /// retried but reported with the inactivity text.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataIN2;

            if (pDataIN is DBNull)
            {
                pDataIN2 = new object[1];
                pDataIN2[0] = "";
            }
            else
            {
                pDataIN2 = (object[])pDataIN;
            }
            try
            {
                object[] pDataOUT2;
                int resp = com.Generic(pDataIN2, out pDataOUT2);
                pDataOUT = pDataOUT2;
                return resp;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Like the methods after it except EjecutarSQL, this never reconnects: connection losses
        /// and timeouts both report the inactivity text, joined to the exception type name by two
        /// spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// pArrPrograma must be an object array, and the service's output array is handed back
        /// through pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataIN2 = (object[])pArrPrograma;
                object[] pDataOUT2;
                com.BuscarPathProgramaArreglo(pDataIN2, pStParams, pStTipUsua, pStCodUsua, out pDataOUT2);
                pDataOUT = pDataOUT2;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged; a non-array pDataIN ends in the general
        /// catch as a COMException.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pDataIN2 = (object[])pDataIN;
                return com.GenerarRMT(pDataIN2);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pDataIN2 = (object[])pDataIN;
                com.AsignaEmpresa(pDataIN2);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Reconnects and retries once on a lost connection or timeout. Each handler recasts
        /// pDataIN because the try block's locals are out of scope there, and a failed retry
        /// propagates unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            
            try
            {
                object[] pDataIN2 = (object[])pDataIN;
                object[] pDataOUT2;
                int px = com.EjecutarSQL(pDataIN2, out pDataOUT2, out pStError);
                pDataOUT = pDataOUT2;
                return px;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] pDataIN2 = (object[])pDataIN;
                object[] pDataOUT2;
                int px = com.EjecutarSQL(pDataIN2, out pDataOUT2, out pStError);
                pDataOUT = pDataOUT2;
                return px;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pDataIN2 = (object[])pDataIN;
                object[] pDataOUT2;
                int px = com.EjecutarSQL(pDataIN2, out pDataOUT2, out pStError);
                pDataOUT = pDataOUT2;
                return px;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Rebuilds the channel from g_server and g_port and logs in again with g_data_in; callers
        /// retry their request only if this returns normally. A result of 1 is treated as a failed
        /// login, and the COMException carries the error text ProgramLogin produced.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_server, g_port);
            // If ProgramLogin has never run, g_data_in is null and the cast inside ProgramLogin
            // yields a null array.
            int RetVal = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);

            // Sin respuesta del servidor ProgramLogin también devuelve 0, con 0 en los datos de salida.
            if (RetVal == 1 || g_data_out is int)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Replaces com with a fresh channel from ServiceWrapper on every call and records the
        /// endpoint for later reconnects.
        /// </summary>
        public void Set_Appserver(string server, string port)
        {
            g_server = server;
            g_port = port;

            com = new ServiceWrapper<ServiceReference.IKNmPrencWCF>(server, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted WCF channel has to be aborted because Close on it throws, while a healthy one
        /// is closed gracefully. Nothing happens if Set_Appserver was never called.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }
}
