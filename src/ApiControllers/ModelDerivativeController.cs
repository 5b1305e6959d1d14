/*
 * Starts an Autodesk Forge Model Derivative job that translates a stored object to SVF with both
 * 2D and 3D views. TranslateObject gets an internal access token from
 * OAuthController.GetInternalAsync, builds the job from the posted objectName and submits it
 * through DerivativesApi. The service's response is returned as dynamic. Nothing is caught here,
 * so any failure from the token call or the job call propagates out of the action.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Forge;
using Autodesk.Forge.Client;
using Autodesk.Forge.Model;

namespace FrontendWebApi.ApiControllers
{
    public class ModelDerivativeController : ControllerBase
    {
        public class TranslateObjectModel
        {
            public string bucketKey { get; set; }

            public string objectName { get; set; }
        }

        [HttpPost]
        [Route("api/forge/modelderivative/jobs")]
        public async Task<dynamic> TranslateObject([FromBody]TranslateObjectModel objModel)
        {
            dynamic oauth = await OAuthController.GetInternalAsync();

            // prepare the payload
            List<JobPayloadItem> outputs = new List<JobPayloadItem>()
            {
                new JobPayloadItem(
                    JobPayloadItem.TypeEnum.Svf,
                    new List<JobPayloadItem.ViewsEnum>()
                    {
                        JobPayloadItem.ViewsEnum._2d,
                        JobPayloadItem.ViewsEnum._3d
                    })
            };
            // The job input is objectName exactly as the client sent it. No encoding is applied
            // here.
            JobPayload job = new JobPayload(
                new JobPayloadInput(objModel.objectName),
                new JobPayloadOutput(outputs)
            );

            // start the translation job
            DerivativesApi derivative = new DerivativesApi();
            // The token is set on this DerivativesApi instance before TranslateAsync, which sends
            // it with the request.
            derivative.Configuration.AccessToken = oauth.access_token;
            dynamic jobPosted = await derivative.TranslateAsync(job);
            return jobPosted;
        }
    }
}
