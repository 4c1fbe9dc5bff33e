/*
 * Checks that the server answers a JSON POST and runs the given action only if the request neither
 * failed to connect nor got an HTTP error status. Those two failures open the Menu's matching
 * error windows instead. The method is a coroutine, so a MonoBehaviour must start it, and the Menu
 * shows a loading icon until the response arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class ApiClient: MonoBehaviour
{
    public static string baseUrl = "https://cargame-api.example";
    /// <summary>
    /// Built from baseUrl once, when the type is initialised, so reassigning baseUrl later leaves
    /// apiUrl unchanged.
    /// </summary>
    public static string apiUrl = baseUrl + "/api/test";
    private Menu Menu;

    public ApiClient(Menu menu)
    {
        this.Menu = menu;
    }

    public IEnumerator CheckServerAndRun(Action successFunction) 
    {
        Menu.LoadingIconAppear();
        string jsonPayload = "{\"message\":\"Helló ASP.NET!\"}";
        byte[] jsonToSend = Encoding.UTF8.GetBytes(jsonPayload);

        using (UnityWebRequest request = new UnityWebRequest(apiUrl, "POST"))
        {

            // Szükséges, hogy JSON-ként küldjük
            request.uploadHandler = new UploadHandlerRaw(jsonToSend);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            
            yield return request.SendWebRequest();
            Menu.LoadingIconDisappear();
            // Any other result, DataProcessingError included, falls through to the success branch.
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                Menu.ConnectionErrorWindow();
            }
            else if (request.result == UnityWebRequest.Result.ProtocolError)
            {
                Menu.ProtocolError();
            }
            else
            {
                successFunction();
            }
        }
    }
}
