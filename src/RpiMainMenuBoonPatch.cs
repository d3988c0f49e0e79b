namespace RepoTwitchIntegration
{
}
