/*
 * Writes each RFID tag read event as a text blob into an Azure storage container. The runtime
 * reads the parameter list from GetEventHandlerMetadata, and Init then takes the connection
 * string, container name and blob-name prefix from the parameter dictionary, using defaults for
 * missing keys, and sets up a shared logger. For each tag read, ProcessTagReadEvent makes sure the
 * container exists, then uploads the event's string form under the prefix plus a fresh GUID. Tag
 * list events are split into their individual reads, and every event is passed on unchanged even
 * when the upload fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Utilities;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace AzureBlobsEventHandler
{
    /// <summary>
    /// Sample Event Handler to Upload To Azure Blob on TagReadEvents
    /// </summary>
    public class UploadToAzureBlob : RfidEventHandlerBase
    {
        /// <summary>
        /// These three strings are the parameter keys, used both when declaring metadata and when
        /// looking values up in Init, so the two must stay identical.
        /// </summary>
        private static string DataConnectionString = "Account connection string";
        private static string ContainerName = "Container Name";
        private static string BlobName = "Blob Name";

        /// <summary>
        /// Defaults used for any key absent from the Init parameters; "UseDevelopmentStorage=true"
        /// points the storage client at the local storage emulator.
        /// </summary>
        private static string DEFAULTCONNECTIONSTRING = "UseDevelopmentStorage=true";
        private static string DEFAULTCONTAINERNAME = "Container Name - One Word All Lower Case";
        private static string DEFAULTBLOBNAME = "Blob Name - One Word All Lower Case";
        private string connectionString;
        private string containerName;
        private string blobName;

        /// <summary>
        /// Static, so one logger is shared by every instance of the handler; it is set only by the
        /// first InitializeLog call.
        /// </summary>
        private static ILogger myLogger;

        /// <summary>
        /// This function will get called in the Runtime's UI.
        /// </summary>
        public static RfidEventHandlerMetadata GetEventHandlerMetadata(bool vendorextensionalso)
        {
            Dictionary<string, RfidEventHandlerParameterMetadata> parameters = new Dictionary<string, RfidEventHandlerParameterMetadata>();
            parameters.Add(DataConnectionString, new RfidEventHandlerParameterMetadata(typeof(string), "Account Connection string", DEFAULTCONNECTIONSTRING, false));
            parameters.Add(ContainerName, new RfidEventHandlerParameterMetadata(typeof(string), "Container Name", DEFAULTCONTAINERNAME, false));
            parameters.Add(BlobName, new RfidEventHandlerParameterMetadata(typeof(string), "blob Name", DEFAULTBLOBNAME, false));

            return new RfidEventHandlerMetadata("Upload TagReadEvent To Azure Blob", parameters);
        }

        /// <summary>
        /// This function allows us to initialize the instance of our handler
        /// </summary>
        public override void Init(Dictionary<string, object> parameters, RfidProcessContext container)
        {
            // With null parameters Init returns before setting the three fields or the logger.
            if (parameters == null)
                return;
            // A present value is cast directly, so a non-string value throws InvalidCastException.
            if (parameters.ContainsKey(DataConnectionString))
                connectionString = (System.String)parameters[DataConnectionString];
            else
                connectionString = DEFAULTCONNECTIONSTRING;
            if (parameters.ContainsKey(ContainerName))
                containerName = (System.String)parameters[ContainerName];
            else
                containerName = DEFAULTCONTAINERNAME;
            if (parameters.ContainsKey(BlobName))
                blobName = (System.String)parameters[BlobName];
            else
                blobName = DEFAULTBLOBNAME;
            InitializeLog(container);
        }

        /// <summary>
        /// This function is called when the handler is deployed to the process.
        /// </summary>
        public static void Deploy(Dictionary<string, object> parameters)
        {
        }

        /// <summary>
        /// Your handler method should have an Attribute as RfidEventHandlerMethod
        /// For example see below to do the processing of the tag events.
        /// </summary>
        [RfidEventHandlerMethod]
        public TagReadEvent ProcessTagReadEvent(TagReadEvent tagReadEvent)
        {
            myLogger.Info("AzureBlobsEventHandler:ProcessTagReadEvent: Started");
            try
            {
                this.EnsureContainerExists();
                // Format "N" gives 32 hex digits without hyphens, so prefix "reads" becomes
                // "reads" followed by 32 lowercase hex characters, giving each event its own blob.
                String blobNameTemp = blobName + Guid.NewGuid().ToString("N").ToLowerInvariant();
                // A second, separate GUID becomes the Id metadata, so it does not match the suffix
                // in the blob name.
                UploadToBlob(Guid.NewGuid().ToString(), blobNameTemp, "Rfid Event", tagReadEvent);
                myLogger.Info("AzureBlobsEventHandler:ProcessTagReadEvent: Completed");
            }
            catch (Exception e)
            {
                myLogger.Error("AzureBlobsEventHandler:ProcessTagReadEvent: Exception occurred");
                // Logs the inner exception when there is one, otherwise the caught exception
                // itself.
                myLogger.Error("AzureBlobsEventHandler:ProcessTagReadEvent: Exception details are {0}", (e.InnerException ?? e).ToString());
            }

            // The event is returned whether or not the upload succeeded, so downstream handlers
            // always receive it.
            return tagReadEvent;
        }

        /// <summary>
        /// Tag list event floods at very high frequency with lots of data
        /// and is therefore not recommended to log these events.
        /// </summary>
        [RfidEventHandlerMethod]
        public TagListEvent ProcessTagListEvent(TagListEvent taglistEvent)
        {
            // Each tag goes through the full container check and upload, so a list of N tags
            // produces N separate blobs.
            foreach (TagReadEvent tag in taglistEvent.Tags)
                ProcessTagReadEvent(tag);
            return taglistEvent;
        }

        /// <summary>
        /// Default handler method for HandleIOPortValueChangedEvent.
        /// By default this method returns the event.
        /// </summary>
        [RfidEventHandlerMethod]
        public IOPortValueChangedEvent HandleIOPortValueChangedEvent(IOPortValueChangedEvent IOPortEvent)
        {
            return IOPortEvent;
        }

        #region Internal Methods

        internal void InitializeLog(RfidProcessContext container)
        {
            // Once any instance has created the logger, later calls keep it along with its first
            // level.
            if (myLogger != null)
                return;
            string thistype = GetType().Name;
            myLogger = RfidProcessContext.GetLogger(thistype);
            // The new logger copies the current level of the process's own logger.
            myLogger.CurrentLevel = RfidProcessContext.GetLogger(container.ProcessName).CurrentLevel;
            myLogger.Info("starting logging for {0}", thistype);
        }

        /// <summary>
        /// Single point of function to log messages
        /// While debugging this routine calls the log methods
        /// </summary>
        internal void LogMessage(String msg, Level msglevel)
        {
            myLogger.Log(msg, msglevel);
        }

        #endregion

        #region Private Methods

        private void EnsureContainerExists()
        {
            var container = this.GetContainer();
            // This runs on every event, so each upload is preceded by a create-if-missing call and
            // a permissions read and write.
            container.CreateIfNotExist();
            var permissions = container.GetPermissions();
            // Container-level public access lets anonymous clients list the container and read its
            // blobs.
            permissions.PublicAccess = BlobContainerPublicAccessType.Container;
            container.SetPermissions(permissions);
        }

        private CloudBlobContainer GetContainer()
        {
            // The account is parsed and a new client created on each call, so a bad connection
            // string surfaces as an exception inside ProcessTagReadEvent's catch.
            var account = CloudStorageAccount.Parse(this.connectionString);
            var client = account.CreateCloudBlobClient();
            return client.GetContainerReference(this.containerName);
        }

        private void UploadToBlob(string id, string name, string description, TagReadEvent rfidEvent)
        {
            var container = this.GetContainer();
            var blob = container.GetBlobReference(name);

            // Empty or null name and description are stored as "unknown" in the metadata.
            var metadata = new NameValueCollection
                {
                    { "Id", id },
                    { "Name", string.IsNullOrEmpty(name) ? "unknown" : name },
                    { "Description", string.IsNullOrEmpty(description) ? "unknown" : description }
                };
            blob.Metadata.Add(metadata);

            // The blob content is the event's ToString text, uploaded along with the metadata
            // added above.
            blob.UploadText(rfidEvent.ToString());
        }
        #endregion Private Methods

        
    }
}
