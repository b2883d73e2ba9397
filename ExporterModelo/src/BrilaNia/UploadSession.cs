/*
 * Data contract for an upload session read from JSON, carrying a file id, original name, status,
 * signed URL, creation details and path as strings.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BrilaNia {
	[DataContract]
	public class UploadSession {
		[DataMember]
		public string fileId { get; set; }
		[DataMember]
		public string originalName { get; set; }
		[DataMember]
		public string status { get; set; }
		[DataMember]
		public string signedUrl { get; set; }
		[DataMember]
		public string createdOn { get; set; }
		[DataMember]
		public string createdBy { get; set; }
		[DataMember]
		public string path { get; set; }
	}//class
}//namespace
