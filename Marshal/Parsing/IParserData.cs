using System.Collections.Generic;

namespace Marshal.Parsing
{
	/// <summary>
	/// What custom code sees of a row: the values, the format and the source columns of the
	/// custom data processor.
	/// </summary>
	public interface IParserData
	{
		Dictionary<string, QryData> Data { get; }
		Dictionary<string, QryData> ParentData { get; }
		Dictionary<string, object> GetData();
		Dictionary<string, object> GetParentData();
		Marshal.Model.Leaf Leaf { get; }
		string Format { get; }
		string[] SourceColumns { get; }
		string[] SourceColumnNames { get; }
		string SourceColumnName(int index);
		object GetValue(string dataKey);
		object GetValue(int sourceColumnIndex);
		object GetSourceColumnValue(int sourceColumnIndex);
		object GetValue();
		object GetParentValue(string parentDataKey);
		void SetValue(object data);
		void SetValue(string dataKey, object data);
		void SetParentValue(string parentDataKey, object data);
		object[] GetValues();
		object[] GetSourceColumnValues();
	}
}
