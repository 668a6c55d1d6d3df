/*
 * Holds service addresses as an options page: each public string property is a setting that the
 * shell shows in a property grid and stores, and the package registers the page with profile
 * support. The attributes give the grid's category, label, help text and default.
 */
using Microsoft.VisualStudio.Shell;
using System.ComponentModel;

namespace WellaVik
{
    public class LanviFenAIGeneral : DialogPage
    {
        /// <summary>
        /// DefaultValue only tells the grid which value counts as default; the initializer is what
        /// sets it, so both must change together.
        /// </summary>
        [Category("General")]
        [DisplayName("Keycloak URL")]
        [Description("The URL that will be used for Keycloak Auth.")]
        [DefaultValue("https://idm.example")]
        public string KeycloakUrl { get; set; } = "https://idm.example";

        /// <summary>
        /// Starts at the same address as the URL above; the two are set and stored independently.
        /// </summary>
        [Category("General")]
        [DisplayName("Auth Migration URL")]
        [Description("The URL that will be used for other ways to auth.")]
        [DefaultValue("https://idm.example")]
        public string AuthMigrationUrl { get; set; } = "https://idm.example";

        [Category("General")]
        [DisplayName("Codebuddy URL")]
        [Description("The URL that will be used for the API.")]
        [DefaultValue("https://genai-code-buddy-api.example")]
        public string CodebuddyUrl { get; set; } = "https://genai-code-buddy-api.example";
        
        [Category("General")]
        [DisplayName("Workspace URL")]
        [Description("The URL that will be used to integrate with the LanviFen Workspaces.")]
        [DefaultValue("https://workspace.example")]
        public string WorkspaceUrl { get; set; } = "https://workspace.example";

        [Category("General")]
        [DisplayName("Account URL")]
        [Description("The URL that will be used to integrate with the LanviFen Accounts.")]
        [DefaultValue("https://account.example")]
        public string AccountUrl { get; set; } = "https://account.example";

        [Category("General")]
        [DisplayName("Agent URL")]
        [Description("The URL that will be used to be the Agent of the LanviFen AI.")]
        [DefaultValue("https://agent-api.example")]
        public string AgentUrl { get; set; } = "https://agent-api.example";

        [Category("General")]
        [DisplayName("Data Integration URL")]
        [Description("The URL that will be used to use resources from Data Integration of the LanviFen AI.")]
        [DefaultValue("https://data-integration-api.example")]
        public string DataIntegrationUrl { get; set; } = "https://data-integration-api.example";
    }
}
