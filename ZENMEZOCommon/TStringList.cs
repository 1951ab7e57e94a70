namespace ZENMEZO.Common
{
using System.Collections.Generic;

// A list of strings, each with an object beside it (Objects[i] belongs to string i).
public class TStringList
{
	private List<string> Strings = new List<string>();
	public List<object> Objects = new List<object>();

	public int AddObject(string S, object AObject)
	{
		Strings.Add(S);
		Objects.Add(AObject);
		return Strings.Count - 1;
	}

	// -1 when the string is not in the list.
	public int IndexOf(string S)
	{
		return Strings.IndexOf(S);
	}

	public void ClearAll()
	{
		Strings.Clear();
		Objects.Clear();
	}
}
}
