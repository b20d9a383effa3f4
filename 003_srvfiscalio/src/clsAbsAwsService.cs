/*
 * Gives derived services an Amazon S3 client built from a StorageModel's key, secret and service
 * URL.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsAbsAwsService
    {
        /// <summary>
        /// Static, so one client is shared by all instances and subclasses; once built, it is
        /// returned whatever StorageModel is passed.
        /// </summary>
        static private AmazonS3Client varAwsS3Client = null;
        protected AmazonS3Client funcGetAwsS3Client(StorageModel pclsConfig)
        {
            if (varAwsS3Client != null)
            {
                return varAwsS3Client;
            }

            string varAccessKey = pclsConfig.InsAwsAccKey;
            string varAccessToken = pclsConfig.InsAwsAccPwd;
            AmazonS3Config varAmazonS3Config = new AmazonS3Config();
            varAmazonS3Config.ServiceURL = pclsConfig.InsAwsServiceUrl;

            varAwsS3Client = new AmazonS3Client(varAccessKey, varAccessToken, varAmazonS3Config);

            return varAwsS3Client;
        }
    }
}
