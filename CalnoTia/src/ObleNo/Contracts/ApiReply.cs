/*
 * Generic reply envelope with an integer Exito code, a message, and an optional typed Dato
 * payload.
 */
namespace ObleNo.Contracts;

public sealed class ApiReply<T>
{
    public int Exito { get; set; }
    public string Mensaje { get; set; } = "";
    public T? Dato { get; set; }
}
