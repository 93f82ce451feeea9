/*
 * Two routable Blazor error pages, one for /403 and one for /404, each built by hand in
 * BuildRenderTree rather than from Razor markup. Both follow the same steps: a PageTitle component
 * receives the page's Title through its ChildContent fragment, and then a fixed HTML block is
 * emitted as raw markup. Neither component has parameters or state, so every render produces the
 * same output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GameCore.Master.Components.Pages.Errors
{
    [Route("/403")]
    public class AccessDenied : ComponentBase
    {
        /// <summary>
        /// Passed through PageTitle, so it sets the browser tab title and not the visible heading,
        /// which lives inside Body.
        /// </summary>
        private const string Title = "Access Denied";

        /// <summary>
        /// Emitted verbatim with AddMarkupContent, so it is not HTML-escaped, and any edit must
        /// stay well-formed HTML. The "/" link sends the user back to the site root.
        /// </summary>
        private const string Body =
            "<div class=\"error-page-container\"><img src=\"/images/icon.png\" class=\"error-logo\" alt=\"GameCore\">\r\n" +
            "    <div class=\"error-icon error-403\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" fill=\"currentColor\" viewBox=\"0 0 16 16\">" +
            "<path d=\"M8 1a2 2 0 0 1 2 2v4H6V3a2 2 0 0 1 2-2m3 6V3a3 3 0 0 0-6 0v4a2 2 0 0 0-2 2v5a2 2 0 0 0 2 2h6a2 2 0 0 0 2-2V9a2 2 0 0 0-2-2M5 8h6a1 1 0 0 1 1 1v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V9a1 1 0 0 1 1-1\"></path></svg></div>\r\n" +
            "    <h1 class=\"error-code error-403\">403</h1>\r\n" +
            "    <div class=\"error-title error-403\">ACCESS RESTRICTED</div>\r\n" +
            "    <p class=\"error-message\">\r\n" +
            "        Clearance level insufficient. You are not authorized to access this secure terminal.\r\n" +
            "    </p>\r\n" +
            "    \r\n" +
            "    <div class=\"error-actions\"><a href=\"/\" class=\"btn btn-secondary\">\r\n" +
            "            BACK TO DASHBOARD\r\n" +
            "        </a></div></div>";

        /// <summary>
        /// Sequence numbers 0 to 4 are literal constants. The renderer matches frames between
        /// renders by these numbers, so they must stay fixed and unique within this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The title goes in through AddContent, which renders it as escaped text, unlike Body.
            builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, Title)));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.AddMarkupContent(4, Body);
        }
    }

    [Route("/404")]
    public class NotFound : ComponentBase
    {
        private const string Title = "Signal Lost";

        private const string Body =
            "<div class=\"error-page-container\"><img src=\"/images/icon.png\" class=\"error-logo\" alt=\"GameCore\">\r\n" +
            "    <div class=\"error-icon error-404\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"64\" fill=\"currentColor\" viewBox=\"0 0 16 16\">" +
            "<path d=\"M8 15A7 7 0 1 1 8 1a7 7 0 0 1 0 14m0 1A8 8 0 1 0 8 0a8 8 0 0 0 0 16\"></path>\r\n" +
            "            <path d=\"M11.596 6.096a.5.5 0 0 1 0 .707l-3.348 3.349a.5.5 0 0 1-.707 0L4.204 6.802a.5.5 0 0 1 .707-.707l3 3 2.986-2.999a.5.5 0 0 1 .707 0\"></path></svg></div>\r\n" +
            "    <h1 class=\"error-code error-404\">404</h1>\r\n" +
            "    <div class=\"error-title error-404\">SIGNAL LOST</div>\r\n" +
            "    <p class=\"error-message\">\r\n" +
            "        The requested frequency is silent. The resource you are looking for does not exist or has been moved to a classified sector.\r\n" +
            "    </p>\r\n" +
            "    \r\n" +
            "    <div class=\"error-actions\"><a href=\"/\" class=\"btn btn-secondary\">\r\n" +
            "            BACK TO DASHBOARD\r\n" +
            "        </a></div></div>";

        /// <summary>
        /// Uses the same build order and sequence numbers as AccessDenied; only Title and Body
        /// differ.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, Title)));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.AddMarkupContent(4, Body);
        }
    }
}
