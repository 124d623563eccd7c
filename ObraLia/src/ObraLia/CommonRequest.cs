/*
 * Base for API request bodies. Each subclass sets ApiPath in its constructor, and Endpoint joins
 * it to the production or test base URL, chosen by the game config's ConnectToTestApiEndpoint
 * flag.
 */
using System;

namespace ObraLia
{
    [Serializable]
    public abstract class CommonRequest
    {   
        /// <summary>
        /// テスト用環境を参照してよいか
        /// </summary>
        bool useTestEvn => ObraLiaGameManager.Instance.Config.ConnectToTestApiEndpoint;
        
        /// <summary>
        /// Evaluated on every Endpoint read, so a config change applies to the next request.
        /// </summary>
        string BaseUrl => useTestEvn ? BaseUrl_test : BaseUrl_default;
        string BaseUrl_default = "https://www.vrroom.example/api/";
        string BaseUrl_test    = "https://www.vrroom.example/test/api/";
        
        /// <summary>
        /// APIパス
        /// </summary>
        public string ApiPath { get; protected set; }
        
        /// <summary>
        /// エンドポイント
        /// </summary>
        public string Endpoint => BaseUrl + ApiPath;
    }
}
