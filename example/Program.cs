/*
 * Runs the upload handler once outside the RFID runtime. It prints the handler's metadata and
 * fills the three settings from the leading arguments. It then deploys and initialises one handler
 * and hands it a single tag list event, built from every later argument read as a hex tag id.
 */
using System;
using System.Collections.Generic;
using AzureBlobsEventHandler;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Example
{
    // Does the RFID runtime's part. Arguments: [connection string] [container name] [blob name] [tag id in hex]...
    public class Program
    {
        public static void Main(string[] args)
        {
            RfidEventHandlerMetadata metadata = UploadToAzureBlob.GetEventHandlerMetadata(false);
            Console.WriteLine(metadata.Description);
            foreach (var setting in metadata.Parameters)
                Console.WriteLine("  {0}: {1} (default: {2})", setting.Key, setting.Value.Description, setting.Value.DefaultValue);

            string[] keys = { "Account connection string", "Container Name", "Blob Name" };
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // With fewer than three arguments, the missing settings are left out of the dictionary
            // rather than set to null. For example, two arguments set only the connection string
            // and the container name.
            for (int i = 0; i < keys.Length && i < args.Length; i++)
                parameters.Add(keys[i], args[i]);

            UploadToAzureBlob.Deploy(parameters);
            UploadToAzureBlob handler = new UploadToAzureBlob();
            RfidProcessContext.GetLogger("ExampleProcess").CurrentLevel = Level.Info;
            handler.Init(parameters, new RfidProcessContext("ExampleProcess"));

            List<TagReadEvent> tags = new List<TagReadEvent>();
            // Tag ids start at the fourth argument. Convert.FromHexString throws on an odd length
            // or a non-hex character, so "0A1B" gives two bytes and "0A1" fails before any upload.
            for (int i = keys.Length; i < args.Length; i++)
                tags.Add(new TagReadEvent(Convert.FromHexString(args[i]), "ExampleReader", DateTime.Now));
            handler.ProcessTagListEvent(new TagListEvent(tags));
        }
    }
}
