/*
 * Tests the upload handler against development storage and reads what it wrote back from the
 * container. Each test instance uses a container with a fresh GUID name. Start builds the
 * settings, deploys and initialises a handler, while Blobs and Content list and download the
 * stored blobs. Console output goes once into a shared writer, so log checks remember its length
 * before acting and match only the text added after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Utilities;
using Xunit;

namespace AzureBlobsEventHandler.Tests
{
    // Drives the handler as the runtime does, against Azurite, and reads the results back from the storage.
    public class UploadToAzureBlobTests
    {
        /// <summary>
        /// Static, so it collects the console output of every test in the run; a check on one
        /// test's output has to slice from a remembered position.
        /// </summary>
        private static readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named container
        /// and never sees another test's blobs. This line only builds a client; it does not create
        /// the container.
        /// </summary>
        private readonly BlobContainerClient container = new BlobContainerClient("UseDevelopmentStorage=true", Guid.NewGuid().ToString());
        private readonly TagReadEvent tag = new TagReadEvent(new byte[] { 0x0A, 0x1B }, "TestReader", DateTime.Now);

        /// <summary>
        /// Runs once, before the first test instance, so every ConsoleLogger line written
        /// afterwards lands in Log.
        /// </summary>
        static UploadToAzureBlobTests()
        {
            Console.SetOut(Log);
        }

        /// <summary>
        /// Each name in skipped is removed before Deploy and Init, which lets a test check the
        /// handler's defaults. For example, Start("Container Name") keeps only the connection
        /// string and the blob name.
        /// </summary>
        private UploadToAzureBlob Start(params string[] skipped)
        {
            var parameters = new Dictionary<string, object> { { "Account connection string", "UseDevelopmentStorage=true" }, { "Container Name", container.Name }, { "Blob Name", "tag-" } };
            foreach (string key in skipped)
                parameters.Remove(key);
            UploadToAzureBlob.Deploy(parameters);
            UploadToAzureBlob handler = new UploadToAzureBlob();
            // The process logger is set to Info before Init, and InitLogsAtTheLevelOfTheProcess
            // expects the handler's own "UploadToAzureBlob" logger to end up at that same level.
            RfidProcessContext.GetLogger("TestProcess").CurrentLevel = Level.Info;
            handler.Init(parameters, new RfidProcessContext("TestProcess"));
            return handler;
        }

        private IEnumerable<BlobItem> Blobs()
        {
            // The Metadata trait is needed for BlobItem.Metadata to be filled in the listing;
            // without it the metadata checks would find nothing.
            return container.GetBlobs(new GetBlobsOptions { Traits = BlobTraits.Metadata });
        }

        private string Content(BlobItem blob)
        {
            return container.GetBlobClient(blob.Name).DownloadContent().Value.Content.ToString();
        }

        [Fact]
        public void MetadataShowsTheNameAndTheThreeSettings()
        {
            RfidEventHandlerMetadata metadata = UploadToAzureBlob.GetEventHandlerMetadata(false);

            Assert.Equal("Upload TagReadEvent To Azure Blob", metadata.Description);
            Assert.Equal(new Dictionary<string, RfidEventHandlerParameterMetadata>
            {
                { "Account connection string", new(typeof(string), "Account Connection string", "UseDevelopmentStorage=true", false) },
                { "Container Name", new(typeof(string), "Container Name", "Container Name - One Word All Lower Case", false) },
                { "Blob Name", new(typeof(string), "blob Name", "Blob Name - One Word All Lower Case", false) }
            }, metadata.Parameters);
        }

        [Fact]
        public void InitLogsAtTheLevelOfTheProcess()
        {
            Start();

            Assert.Equal(Level.Info, RfidProcessContext.GetLogger("UploadToAzureBlob").CurrentLevel);
            Assert.Contains("[Info] UploadToAzureBlob: starting logging for UploadToAzureBlob", Log.ToString());
        }

        [Fact]
        public void TagReadEventIsUploadedToANewBlob()
        {
            int logged = Log.ToString().Length;

            Assert.Same(tag, Start().ProcessTagReadEvent(tag));

            BlobItem blob = Assert.Single(Blobs());
            // The name is the "tag-" prefix followed by 32 lowercase hex digits, the shape of a
            // GUID written without hyphens.
            Assert.Matches("^tag-[0-9a-f]{32}$", blob.Name);
            Assert.True(Guid.TryParse(blob.Metadata["Id"], out _));
            Assert.Equal(blob.Name, blob.Metadata["Name"]);
            Assert.Equal("Rfid Event", blob.Metadata["Description"]);
            Assert.Equal(tag.ToString(), Content(blob));
            // The handler is expected to have set public access on the whole container, not only
            // on its blobs.
            Assert.Equal(PublicAccessType.BlobContainer, container.GetAccessPolicy().Value.BlobPublicAccess);
            Assert.Matches("Started(.|\n)*Completed", Log.ToString().Substring(logged));
        }

        [Fact]
        public void TagListEventUploadsEachTag()
        {
            // The second tag differs only in its id, so the two uploads have different contents
            // and can be told apart.
            TagListEvent list = new TagListEvent(new List<TagReadEvent> { tag, tag with { TagId = new byte[] { 0x2C } } });

            Assert.Same(list, Start().ProcessTagListEvent(list));

            // Both sides are sorted because blobs list by name, and the names end in random GUIDs,
            // so the upload order is lost.
            Assert.Equal(list.Tags.Select(t => t.ToString()).Order(), Blobs().Select(Content).Order());
        }

        [Fact]
        public void IOPortEventPassesThrough()
        {
            IOPortValueChangedEvent portEvent = new IOPortValueChangedEvent();

            Assert.Same(portEvent, Start().HandleIOPortValueChangedEvent(portEvent));
        }

        [Fact]
        public void DefaultContainerNameIsRefusedAndLogged()
        {
            int logged = Log.ToString().Length;

            Assert.Same(tag, Start("Container Name").ProcessTagReadEvent(tag));

            // Without the container setting, the default "Container Name - One Word All Lower
            // Case" is used, and storage refuses it because it has spaces and capitals. The test
            // expects two error lines and the tag still returned unchanged.
            Assert.Matches(@"\[Error\] UploadToAzureBlob: .*Exception occurred\n\[Error\] UploadToAzureBlob: .*Exception details are Azure.RequestFailedException", Log.ToString().Substring(logged));
        }

        [Fact]
        public void InitFallsBackToTheDefaultConnectionStringAndBlobName()
        {
            Start("Account connection string", "Blob Name").ProcessTagReadEvent(tag);

            // Both defaults are in effect here: the connection string reaches development storage,
            // and the default blob name becomes the prefix in front of the GUID digits.
            Assert.Matches("^Blob Name - One Word All Lower Case[0-9a-f]{32}$", Assert.Single(Blobs()).Name);
        }
    }
}
