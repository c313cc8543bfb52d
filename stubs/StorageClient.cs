// Replaces the Windows Azure StorageClient library: the members that the handler calls, done by Azure.Storage.Blobs.
using System.Collections.Specialized;
using System.Linq;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount(BlobServiceClient service)
    {
        public static CloudStorageAccount Parse(string connectionString)
        {
            return new CloudStorageAccount(new BlobServiceClient(connectionString));
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            return new CloudBlobClient(service);
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudBlobClient(BlobServiceClient service)
    {
        public CloudBlobContainer GetContainerReference(string containerName)
        {
            return new CloudBlobContainer(service.GetBlobContainerClient(containerName));
        }
    }

    public class CloudBlobContainer(BlobContainerClient container)
    {
        /// <summary>
        /// This stub returns nothing, unlike the StorageClient library, whose CreateIfNotExist
        /// returns a bool telling whether it created the container.
        /// </summary>
        public void CreateIfNotExist()
        {
            container.CreateIfNotExists();
        }

        public BlobContainerPermissions GetPermissions()
        {
            return new BlobContainerPermissions { PublicAccess = (BlobContainerPublicAccessType)container.GetAccessPolicy().Value.BlobPublicAccess };
        }

        public void SetPermissions(BlobContainerPermissions permissions)
        {
            container.SetAccessPolicy((PublicAccessType)permissions.PublicAccess);
        }

        public CloudBlob GetBlobReference(string blobName)
        {
            return new CloudBlob(container.GetBlobClient(blobName));
        }
    }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    // As Azure.Storage.Blobs' PublicAccessType: None, BlobContainer, Blob.
    public enum BlobContainerPublicAccessType
    {
        Off,
        Container,
        Blob
    }

    public class CloudBlob(BlobClient blob)
    {
        public NameValueCollection Metadata { get; } = new NameValueCollection();

        public void UploadText(string content)
        {
            blob.Upload(System.BinaryData.FromString(content), new BlobUploadOptions { Metadata = Metadata.AllKeys.ToDictionary(key => key, key => Metadata[key]) });
        }
    }
}
