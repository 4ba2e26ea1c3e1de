/*
 * Sends a recorded audio message to the radio's API as multipart form data, along with the
 * listener's name and optional email and phone. Tapping send hides the form and shows a spinner.
 * An empty name restores the form with a toast and stops there. Otherwise the server's answer is
 * reported by toast, the form is restored, Cancelled is raised and the popup closes. Tapping
 * cancel only raises Cancelled and closes.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

namespace RadioOnline.Views;

public partial class PopupRecordMessages : Popup
{
	public event EventHandler? Cancelled;

	/// <summary>
	/// One token source is passed to every toast's Show call in this popup; nothing here cancels
	/// it.
	/// </summary>
	private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

	public PopupRecordMessages()
	{
		InitializeComponent();
	}

	private void CancelTapGestureRecognizer_TappedAsync(object sender, EventArgs e)
	{
		// Handlers run synchronously, so subscribers hear of the cancel before Close runs.
		Cancelled?.Invoke(this, EventArgs.Empty);
		Close();
	}

	private async void SendTapGestureRecognizer_TappedAsync(object sender, EventArgs e)
	{
		formUpload.IsVisible = false;
		uploadIndicator.IsVisible = true;
		uploadIndicator.IsRunning = true;

		try
		{
			string requestUri = App._apiUrl + "/mobile/receiveRecordedMessage";

			using (var formData = new MultipartFormDataContent())
			{
				// Agregar campos de texto al form-data
				if (!string.IsNullOrEmpty(App._radioId))
				{
					formData.Add(new StringContent(App._radioId), "radio");
				}

				// Name is the only required field: when it is empty the UI is reset and the method
				// returns before any request, leaving the popup open.
				if (!string.IsNullOrEmpty(inputNombre.Text))
				{
					formData.Add(new StringContent(inputNombre.Text), "nombre");
				}
				else
				{
					await Toast.Make("El campo Nombre es obligatorio", CommunityToolkit.Maui.Core.ToastDuration.Short, 14).Show(cancellationTokenSource.Token);
					formUpload.IsVisible = true;
					uploadIndicator.IsVisible = false;
					uploadIndicator.IsRunning = false;
					return;
				}

				if (!string.IsNullOrEmpty(inputEmail.Text))
				{
					formData.Add(new StringContent(inputEmail.Text), "email");
				}

				if (!string.IsNullOrEmpty(inputCelular.Text))
				{
					formData.Add(new StringContent(inputCelular.Text), "celular");
				}

				// Agregar archivo al form-data
				var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(App._archivorecordMessage));
				// Naming the part "file" with the recording's file name makes the server receive
				// it as a file upload rather than a text field.
				fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
				{
					Name = "file",
					FileName = System.IO.Path.GetFileName(App._archivorecordMessage)
				};
				formData.Add(fileContent);

				// Realizar la solicitud POST
				using (var httpClient = new HttpClient())
				{
					httpClient.DefaultRequestHeaders.Add("X-API-KEY", App._ApiKey);

					HttpResponseMessage response = await httpClient.PostAsync(requestUri, formData);

					var responseData = JObject.Parse(await response.Content.ReadAsStringAsync());
					bool status = (bool)responseData["status"];
					string message = (string)responseData["message"];

					// Success needs both a 2xx status and a true "status" in the JSON body;
					// otherwise the server's "message" is shown.
					if (response.IsSuccessStatusCode && status)
					{
						await Toast.Make("La grabación se envió con éxito a " + App._titulo_app, CommunityToolkit.Maui.Core.ToastDuration.Short, 14).Show(cancellationTokenSource.Token);
					}
					else
					{
						await Toast.Make("Se presentó un error al enviar la grabación: " + message, CommunityToolkit.Maui.Core.ToastDuration.Short, 14).Show(cancellationTokenSource.Token);
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Failures are written to the console and the listener is told the message was not sent.
			Console.WriteLine("Error en receiveRecordedMessage: " + ex);
			await Toast.Make("Se presentó un error al enviar la grabación.", CommunityToolkit.Maui.Core.ToastDuration.Short, 14).Show(cancellationTokenSource.Token);
		}

		// Reached after both a server answer and a caught exception, so the form is restored and
		// the popup closes either way.
		formUpload.IsVisible = true;
		uploadIndicator.IsVisible = false;
		uploadIndicator.IsRunning = false;

		Cancelled?.Invoke(this, EventArgs.Empty);
		Close();
	}
}
