<%@ WebHandler Language="C#" Class="hyper.Ping" CodeBehind="ping.ashx.cs" %>
