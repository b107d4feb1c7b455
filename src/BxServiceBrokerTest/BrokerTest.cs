using System;
using System.Net.Http;

namespace BxServiceBrokerTest
{
    /// <summary>The console self-test: asks the running broker for its status and prints the answer.</summary>
    public class BrokerTest
    {
        public void Test(Uri baseAddress)
        {
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = client.GetAsync(new Uri(baseAddress, "api/admin_status")).Result;
                string body = response.Content.ReadAsStringAsync().Result;
                // A 401 (ADMINPWD set, no cookie here) is an answer of the broker too.
                if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                    response.EnsureSuccessStatusCode();
                Console.WriteLine("Self-test, api/admin_status: " + (int)response.StatusCode + " " + body);
            }
        }
    }
}
