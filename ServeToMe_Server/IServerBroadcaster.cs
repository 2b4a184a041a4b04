using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace ServeToMe_Server
{
    /// <summary>
    /// Keys of the status that ServerStatus returns and ServerStatusChanged sends.
    /// </summary>
    public enum StatusChangeKey
    {
        // bool: whether the HTTP server is sharing.
        Running,
        // string: why sharing could not start, or null.
        Error
    }

    /// <summary>
    /// Keys of the change that ServerSettingChanged sends.
    /// </summary>
    public enum SettingChangeKey
    {
        SettingKey,
        KeyValue,
        // bool: true when RevertAllSettings caused the change.
        RevertedSettings,
        NewValue
    }

    /// <summary>
    /// The control service that the service hosts on a named pipe. One object serves every client,
    /// and a client receives changes on its callback once it has called RegisterListener.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IServerListenerCallback))]
    public interface IServerBroadcaster
    {
        [OperationContract]
        void RegisterListener();

        [OperationContract]
        Dictionary<string, string> AllSettings();

        [OperationContract]
        void SetSetting(string key, string value);

        [OperationContract]
        void RevertAllSettings();

        [OperationContract]
        void Start();

        [OperationContract]
        void Stop();

        [OperationContract]
        Dictionary<StatusChangeKey, object> ServerStatus();

        [OperationContract]
        Dictionary<string, string> Streams();

        [OperationContract]
        void DeleteStreamWithID(string streamID);

        [OperationContract]
        void DeleteAllStreams();

        /// <summary>
        /// 0 when the service can reach the path, else a Windows error code.
        /// </summary>
        [OperationContract]
        int VerifyCredentialsForUNCPath(string path);

        [OperationContract]
        void SetCredentialsForUNCPath(string serverUNCPath, string username, string password, string domain);

        [OperationContract]
        string LogFileLocation();
    }

    public interface IServerListenerCallback
    {
        [OperationContract(IsOneWay = true)]
        void ServerStatusChanged(Dictionary<StatusChangeKey, object> status, EventArgs args);

        [OperationContract(IsOneWay = true)]
        void ServerSettingChanged(Dictionary<SettingChangeKey, object> change, EventArgs args);

        [OperationContract(IsOneWay = true)]
        void ServerStreamsChanged(Dictionary<string, string> streams, EventArgs args);

        [OperationContract(IsOneWay = true)]
        void ServerWillStop(EventArgs args);
    }
}
