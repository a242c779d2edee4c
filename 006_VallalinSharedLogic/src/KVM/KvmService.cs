/*
 * Gets a browser KVM console URL for a host's management controller over Redfish. GetKvmUrl reads
 * the host's login and decrypts its stored password. Unless stub subsystems mode is on, it then
 * makes two calls in a fixed order. CreateSessionAsync posts the credentials to the session
 * service and gets back an X-Auth-Token. OpenKvmAsync then posts to the KVM open action with both
 * Basic credentials and that token, and returns the reply's "Url" field. Each request builds its
 * own HttpClient and disposes it afterwards, and a non-success status becomes an exception.
 */
using System.Net.Http;
using System.Text;
using log4net;
using Vallalin.Common.Cryptography;
using Vallalin.Common.Services.Config;
using Vallalin.Dal.DB.Entities;
using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vallalin.SharedLogic.KVM;

public class KvmService
{
    private readonly ILog _log = LogManager.GetLogger(typeof(KvmService));
    private readonly Vallalin.Common.Stubs.StubProperties _stubProps;
    private readonly IEncryptor _encryptor;

    public KvmService(
        ConfigService configService,
        IEncryptor encryptor)
    {
        _stubProps = configService.StubProps;
        _encryptor = encryptor;
    }
    
    /// <summary>
    /// Builds a new client for every request; callers hold it in a using, which disposes the client
    /// and its handler when the call ends.
    /// </summary>
    private HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true 
        };
        return new HttpClient(handler);
    }

    /// <summary>
    /// Returns the token at Oem.BMC.X-Auth-Token in the session reply, or null when any step of
    /// that path is missing. A non-success status throws, and so does a body that JObject.Parse
    /// cannot read as a JSON object.
    /// </summary>
    public async Task<string?> CreateSessionAsync(string hostName, string login, string password)
    {
        using var httpClient = CreateHttpClient();
        
        var sessionUrl = $"https://{hostName}/redfish/v1/SessionService/Sessions";
        _log.Debug($"Session URL: {sessionUrl}");

        var authData = new StringContent(
            JsonConvert.SerializeObject(new { UserName = login, Password = password }),
            Encoding.UTF8, "application/json");

        var response = await httpClient.PostAsync(sessionUrl, authData);

        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Ошибка при создании сессии: {response.StatusCode}");
        }

        var responseData = await response.Content.ReadAsStringAsync();

        var jsonResponse = JObject.Parse(responseData);
        return jsonResponse["Oem"]?["BMC"]?["X-Auth-Token"]?.ToString();
    }
    
    /// <summary>
    /// Needs the token from CreateSessionAsync and sends the credentials twice, as a Basic header
    /// and in the JSON body. Returns null when the reply has no "Url" field.
    /// </summary>
    public async Task<string?> OpenKvmAsync(string hostName, string login, string password, string authToken)
    {
        using var httpClient = CreateHttpClient();
        
        var kvmUrl = $"https://{hostName}/redfish/v1/Managers/1/KvmService/Actions/KvmService.OpenH5KVM";
        _log.Debug($"Open KVM URL: {kvmUrl}");

        var request = new HttpRequestMessage(HttpMethod.Post, kvmUrl);
        // The Basic value is base64 of "login:password" encoded as ASCII, so any non-ASCII
        // character in either part is sent as '?'.
        request.Headers.Add("Authorization",
            "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(login + ":" + password)));
        request.Headers.Add("X-Auth-Token", authToken);
        request.Content = new StringContent(
            JsonConvert.SerializeObject(new { UserName = login, Password = password }),
            Encoding.UTF8, "application/json");

        var response = await httpClient.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Ошибка при открытии KVM: {response.StatusCode}");
        }

        var responseData = await response.Content.ReadAsStringAsync();

        var jsonResponse = JObject.Parse(responseData);
        var result = jsonResponse["Url"]?.ToString();
        _log.Debug($"KVM Result URL: {result}");

        return result;
    }
    
    public async Task<string> GetKvmUrl(HostEntity host)
    {
        try
        {
            var login = host.ManagementLogin;
            string password = _encryptor.Decrypt(host.ManagementPassword);
            var hostName = host.IpAddress.Trim();

            // The stub check comes after decryption, so a stored password that fails to decrypt
            // still throws in stub mode.
            if (_stubProps.Mode == Vallalin.Common.Stubs.StubMode.StubSubsystems)
                return "http://localhost";
            
            var authToken = await CreateSessionAsync(hostName, login, password);
            
            // A null token means the session reply lacked the token path; stopping here keeps
            // OpenKvmAsync from being called without one.
            if (authToken == null)
            {
                throw new Exception("Не удалось получить X-Auth-Token.");
            }
        
            var result = await OpenKvmAsync(hostName, login, password, authToken);
        
            return result;
        }
        catch (Exception e)
        {
            // Every failure is logged and then rethrown with its original stack, including
            // decryption errors and the missing-token case.
            _log.Error(e);
            throw;
        }
    }
}
