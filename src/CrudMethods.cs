/// <summary>
/// The HTTP verb of a request sent through SendData.
/// </summary>
public enum CrudMethods
{
    Post,
    Put
}
