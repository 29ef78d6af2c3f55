/*
 * Sets up the ASP.NET Core web host. ConfigureServices registers MVC with runtime Razor
 * compilation that can also read plugin views, plus cookie authentication, antiforgery and
 * authorization. Configure builds the request pipeline and the conventional routes. During
 * startup, Configure also writes the application root into the ExecutionPath config value that
 * RulesEngine uses to find rule DLLs. It also registers a shutdown callback that clears
 * GatewayServer.isRunning.
 */
using System;
using System.Net;

using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;

using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.FileProviders;
using Express_Core.Models;

namespace Express_Core
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddRouting();
            services.AddMvc()                
                .AddRazorRuntimeCompilation();
            
            services.AddHttpContextAccessor();

            services.AddAuthorization();

            services.AddSession(options =>
            {
                options.IdleTimeout = TimeSpan.FromMinutes(30);
            });
            // The cookie scheme named Cookies is the default. Unauthenticated requests to
            // protected endpoints redirect to /Account/Login, and forbidden ones redirect to
            // /Sensor/SensorList.
            services.AddAuthentication("Cookies")
                .AddCookie( options =>
                {
                    options.AccessDeniedPath = new PathString("/Sensor/SensorList");
                    options.LoginPath = new PathString("/Account/Login");
                });

            // The antiforgery cookie _af is HttpOnly and is sent only over HTTPS, and scripts send
            // the token in the X-XSRF-TOKEN header.
            services.AddAntiforgery(options =>
            {
                options.Cookie.Name = "_af";
                options.Cookie.HttpOnly = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                options.HeaderName = "X-XSRF-TOKEN";
            });

            services.Configure<SecurityStampValidatorOptions>(options =>
            {
                // revalidate the cookie identity every minute
                options.ValidationInterval = TimeSpan.FromMinutes(1);
            });
            // Adds a file provider so that runtime Razor compilation can also find views supplied
            // by PluginViewFileProvider.
            services.Configure<MvcRazorRuntimeCompilationOptions>(opts =>
            {
                opts.FileProviders.Add(new PluginViewFileProvider());
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {                      
            // Sets TLS 1.2 process-wide for outgoing ServicePointManager-based connections.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {                
                app.UseExceptionHandler("/Home/Error");                
                app.UseHsts();
            }
            var applifetime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();
            // OnShutdown runs when the host begins stopping.
            applifetime.ApplicationStopping.Register(OnShutdown);

            // Runs on every startup, so RulesEngine resolves rule DLLs against the current root
            // path even if the app has moved.
            SetRuleFilePath();

            app.UseHttpsRedirection();
            app.UseStaticFiles();
            // Order matters here: UseRouting must come before UseAuthentication and
            // UseAuthorization so that endpoint metadata is available to them, and all three come
            // before UseEndpoints.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                // The plugin route is registered first, so Plugin/Pages/{pluginview} URLs map to
                // the Pages action of the Plugin controller with pluginview bound, instead of
                // matching the general pattern.
                endpoints.MapControllerRoute(
                    name: "customplugins",
                    pattern: "Plugin/Pages/{pluginview}/{id?}",
                    defaults: new { controller = "Plugin", action = "Pages" });
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller}/{action}/{id?}",
                    defaults: new { controller = "Sensor", action = "SensorList" });
                endpoints.MapControllerRoute(
                    name: "login",
                    pattern: "{controller}/{action}/{id?}",
                    defaults: new { controller = "Account", action = "Login" });
                endpoints.MapRazorPages();
                
            });
            
        }
        /// <summary>
        /// Overwrites the ExecutionPath row with ExpressUtil.RootPath and saves it. The result of
        /// Find is used directly, so that row must already exist.
        /// </summary>
        private void SetRuleFilePath()
        {
            ConfigData cd = ConfigData.Find("ExecutionPath");
            cd.Value = ExpressUtil.RootPath;
            cd.Save();
        }
        private void OnShutdown()
        {
            // Removes the Plugin assembly-resolve handler from the app domain and clears the
            // static GatewayServer.isRunning flag.
            AppDomain.CurrentDomain.AssemblyResolve -= Plugin.Plugin_AssemblyResolve;

            Console.WriteLine("Shut Down Command Received");
            GatewayServer.isRunning = false;
        }
    }
}
