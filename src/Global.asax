<%@ Application Inherits="captcha.Global" Language="C#" %>
