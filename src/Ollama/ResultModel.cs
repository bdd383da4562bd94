namespace QuaraNo.Common.OpenLlm.Ollama;

/// <summary>
/// The outcome of a call: Succes tells whether it worked, Data holds what it returned.
/// </summary>
public class ResultModel<T>
{
    public bool? Succes { get; set; }
    public T? Data { get; set; }
}
