/*
 * Fetches a marshal structure for a job and service name as a stream. With no RepositoryLocation
 * app setting, it calls the in-process repository engine. Otherwise it calls the SOAP repository
 * at that URL with the process's default credentials. It returns null when the reply is empty, and
 * otherwise the reply text as UTF-8 bytes.
 */
using System.IO;
using System.Configuration;
using System.Web.Services;
using System.Text;

namespace Marshal.Integrator
{
    public class RepositoryClient
    {
        public static MemoryStream GetMarshalStructure(string jobID, string marshalService)
        {
            string repositoryLocation = ConfigurationManager.AppSettings["RepositoryLocation"];
            if (string.IsNullOrEmpty(repositoryLocation))
            {
                return new Repository.Engine().GetMarshalStructureAsMemoryStream(jobID, marshalService);
            }
            string structInnerXml;
            using (WS_IRepository.Repository repoProxy = new WS_IRepository.Repository())
            {
                repoProxy.UseDefaultCredentials = true;
                repoProxy.Url = repositoryLocation;
                structInnerXml = repoProxy.GetMarshalStructure(jobID, marshalService);
            }
            return string.IsNullOrEmpty(structInnerXml) ? null : new MemoryStream(System.Text.Encoding.UTF8.GetBytes(structInnerXml));
        }
    }
}
