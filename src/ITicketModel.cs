namespace repoInterface
{
    /// <summary>
    /// Marks the ticket kinds a plug-in works with: issues, risks and custom tickets.
    /// </summary>
    public interface ITicketModel
    {
    }
}
