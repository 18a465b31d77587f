using System;
using System.Collections.Generic;
using VsComLibPort;

namespace ObbeNor
{
    /// <summary>
    /// Parameters of one unit: asks the unit for them, writes them and emits events to it through
    /// the network client, and keeps the last value the unit sent for each, raising
    /// ParameterChanged as each value comes in.
    /// </summary>
    public class VSParameterManager
    {
        public event Action<object, VSParameterEnum, object> ParameterChanged;

        public VSConnectionStatus Status { get; private set; }

        private NetworkClient networkClient;

        private Dictionary<VSParameterEnum, string> values = new Dictionary<VSParameterEnum, string>();

        public VSParameterManager(NetworkClient networkClient, ParameterControllerList parameterControllerList)
        {
            this.networkClient = networkClient;
        }

        /// <summary>
        /// The last value the unit sent for the parameter, as the unit's text, or null where none
        /// came.
        /// </summary>
        public object this[VSParameterEnum parameter]
        {
            get
            {
                lock (this.values)
                {
                    string value;
                    return this.values.TryGetValue(parameter, out value) ? value : null;
                }
            }
        }

        /// <summary>
        /// Asks the unit for the parameters; it answers with their values and sends them again when
        /// they change.
        /// </summary>
        public void Register(VSParameterEnum[] parameters)
        {
            this.networkClient.Register(Array.ConvertAll(parameters, p => p.ToString()));
        }

        public void SetOnServer(VSParameterEnum parameter, object value)
        {
            this.networkClient.SetParameter(parameter.ToString(), value.ToString());
        }

        public void EmitEventToServer(VSParameterEnum parameter)
        {
            this.networkClient.EmitEvent(parameter.ToString());
        }

        public void connectionEstablishedOut()
        {
            this.Status = VSConnectionStatus.Connected;
        }

        public void disconnectedOut()
        {
            this.Status = VSConnectionStatus.Disconnected;
        }

        /// <summary>
        /// Keeps a value sent by the unit and raises ParameterChanged; names that are no
        /// VSParameterEnum are dropped.
        /// </summary>
        public void parameterChangedOutStr(string name, string value)
        {
            VSParameterEnum parameter;
            if (!Enum.TryParse(name, out parameter))
                return;

            lock (this.values)
            {
                this.values[parameter] = value;
            }

            if (ParameterChanged != null) ParameterChanged(this, parameter, value);
        }

        public void DisconnectEvents()
        {
            ParameterChanged = null;
        }
    }

    public enum VSConnectionStatus
    {
        Disconnected,
        Connected
    }
}
