namespace Privobex.Extensibility.SecureResources;

public enum SecureResourceType
{
    General,
    Credentials,
    GitRepository,
    IssueTrackerProject,
    CIProject,
    DockerRepository
}
