CREATE TABLE IF NOT EXISTS chat_case_seq (
  teamid INT NOT NULL PRIMARY KEY,
  lastid BIGINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS chat_event_trigger (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  eventtype VARCHAR(50) NOT NULL,
  chatid BIGINT NOT NULL DEFAULT 0,
  historyid BIGINT NOT NULL DEFAULT 0,
  teamid INT NOT NULL,
  msg TEXT NULL,
  updatedby VARCHAR(200) NOT NULL DEFAULT '',
  source VARCHAR(50) NOT NULL DEFAULT '',
  status INT NOT NULL DEFAULT 0,
  reqtime DATETIME NULL
);

CREATE TABLE IF NOT EXISTS chat_log (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  groupid INT NOT NULL,
  teamid INT NOT NULL,
  chatid BIGINT NOT NULL,
  action VARCHAR(50) NOT NULL,
  actionby VARCHAR(200) NOT NULL DEFAULT '',
  msg TEXT NULL,
  status INT NOT NULL DEFAULT 0,
  reqtime DATETIME NULL
);

DROP PROCEDURE IF EXISTS SPCHAT_GET_TEAMDETAILS_V1;
DROP PROCEDURE IF EXISTS SPCHAT_GET_TEAM_META_V1;
DROP PROCEDURE IF EXISTS SPCHAT_GET_TEAM_SHORTCODES_V1;
DROP PROCEDURE IF EXISTS SPCHAT_GET_AUTOCASEID_V1;
DROP PROCEDURE IF EXISTS SPCHAT_GET_CUSTID_SETTING_V1;
DROP PROCEDURE IF EXISTS SPCHAT_VALIDATE_TEAMCHANNEL_V1;
DROP PROCEDURE IF EXISTS SPCHAT_VALIDATE_CHANNEL_V1;
DROP PROCEDURE IF EXISTS SPCHAT_SAVE_EVENT_TRIGGER_V1;
DROP PROCEDURE IF EXISTS SPCHAT_SAVE_CHATLOG_V1;
DROP PROCEDURE IF EXISTS SPCHAT_CHECK_CASEID_V2;
DROP PROCEDURE IF EXISTS SPCHAT_API_PROFILE_GET_CUSTID_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_PROFILE_CHKGETCUST_V2;
DROP PROCEDURE IF EXISTS SPCHAT_API_PROFILE_CHECK_CUST_V3;
DROP PROCEDURE IF EXISTS SPCHAT_API_CREATE_CASE_V11;
DROP PROCEDURE IF EXISTS SPCHAT_API_CHECK_PROFILE_V4;
DROP PROCEDURE IF EXISTS SPCHAT_API_SET_PROFILE_V4;
DROP PROCEDURE IF EXISTS SPCHAT_API_INSERT_UPLOADDATA_V2;
DROP PROCEDURE IF EXISTS SPCHAT_DEL_CHAT_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_CHATDATA_V4;
DROP PROCEDURE IF EXISTS SPCHAT_API_SENDMESSAGE_V4;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_TEAMDTLS_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_HISTORY_LIST_V5;
DROP PROCEDURE IF EXISTS SPCHAT_APIUSER_HISTORY_LIST_V4;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_CLIENTTIMEZONE_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_UPDATE_CHAT_STATUS_V3;
DROP PROCEDURE IF EXISTS SPCHAT_API_CHECKASSIGNEE_V2;
DROP PROCEDURE IF EXISTS SPCHAT_CHECK_ASSIGNEEROLE_V1;
DROP PROCEDURE IF EXISTS SPCHAT_MT_MO_API_INSERT_V6;
DROP PROCEDURE IF EXISTS SPCHAT_API_INS_HISTORY_FILES_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_UPD_ATTCHCNT_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_GET_ACTIVECHATS_V2;

DELIMITER //

CREATE PROCEDURE SPCHAT_GET_TEAMDETAILS_V1(IN TEAMID INT, IN GROUPID INT)
BEGIN
  SELECT t.autocaseprefix, t.shortcode AS SHORTCODE
  FROM team t
  WHERE t.teamid = TEAMID AND t.groupid = GROUPID AND t.status = 1;
END //

CREATE PROCEDURE SPCHAT_GET_TEAM_META_V1(IN TEAMID INT)
BEGIN
  SELECT m.metaname, m.metavalue FROM team_meta m WHERE m.teamid = TEAMID
  UNION ALL
  SELECT 'msisdn_min_length', '9' FROM team t
  WHERE t.teamid = TEAMID AND NOT EXISTS (SELECT 1 FROM team_meta m2 WHERE m2.teamid = TEAMID AND m2.metaname = 'msisdn_min_length')
  UNION ALL
  SELECT 'msisdn_max_length', '15' FROM team t
  WHERE t.teamid = TEAMID AND NOT EXISTS (SELECT 1 FROM team_meta m2 WHERE m2.teamid = TEAMID AND m2.metaname = 'msisdn_max_length');
END //

CREATE PROCEDURE SPCHAT_GET_TEAM_SHORTCODES_V1(IN TEAMID INT)
BEGIN
  SELECT a.socialid AS SHORTCODE, a.isdefault AS ISDEFAULT
  FROM asset a
  WHERE a.teamid = TEAMID AND a.channelid = 1 AND a.status = 1;
END //

CREATE PROCEDURE SPCHAT_GET_AUTOCASEID_V1(IN TEAMID INT, IN PREFIX VARCHAR(20), OUT CASEID VARCHAR(50))
BEGIN
  DECLARE v_next BIGINT;
  REPEAT
    INSERT INTO chat_case_seq (teamid, lastid) VALUES (TEAMID, LAST_INSERT_ID(1))
      ON DUPLICATE KEY UPDATE lastid = LAST_INSERT_ID(lastid + 1);
    SET v_next = LAST_INSERT_ID();
    SET CASEID = CONCAT(IFNULL(PREFIX, 'CS'), LPAD(v_next, 6, '0'));
  UNTIL NOT EXISTS (SELECT 1 FROM chat c WHERE c.teamid = TEAMID AND c.convid = CASEID) END REPEAT;
END //

CREATE PROCEDURE SPCHAT_GET_CUSTID_SETTING_V1(IN GROUPID INT)
BEGIN
  SELECT m.metaname, m.metavalue FROM usergroup_meta m
  WHERE m.groupid = GROUPID AND m.metaname LIKE 'custid\_%';
END //

CREATE PROCEDURE SPCHAT_VALIDATE_TEAMCHANNEL_V1(IN TEAMID INT, IN CHANNELID INT, OUT RETVAL INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM team t WHERE t.teamid = TEAMID) THEN
    SET RETVAL = -1;
  ELSEIF EXISTS (SELECT 1 FROM team t WHERE t.teamid = TEAMID AND t.status = 1) AND CHANNELID BETWEEN 1 AND 9 THEN
    SET RETVAL = 1;
  ELSE
    SET RETVAL = 0;
  END IF;
END //

CREATE PROCEDURE SPCHAT_VALIDATE_CHANNEL_V1(IN TEAMID INT, IN CHANNELID INT, IN CHATID BIGINT)
BEGIN
  SELECT a.socialid, a.servicekey, a.pushto
  FROM chat c
  JOIN asset a ON a.teamid = c.teamid AND a.channelid = c.channelid AND a.socialid = c.socialid AND a.status = 1
  WHERE c.chatid = CHATID AND c.teamid = TEAMID AND c.channelid = CHANNELID
  LIMIT 1;
END //

CREATE PROCEDURE SPCHAT_SAVE_EVENT_TRIGGER_V1(IN EVENTTYPE VARCHAR(50), IN CHATID BIGINT, IN HISTORYID BIGINT, IN TEAMID INT,
  IN MSG TEXT, IN UPDATEDBY VARCHAR(200), IN SOURCE VARCHAR(50), IN REQTIME DATETIME)
BEGIN
  INSERT INTO chat_event_trigger (eventtype, chatid, historyid, teamid, msg, updatedby, source, status, reqtime)
  VALUES (EVENTTYPE, CHATID, HISTORYID, TEAMID, MSG, UPDATEDBY, SOURCE, 0, REQTIME);
END //

CREATE PROCEDURE SPCHAT_SAVE_CHATLOG_V1(IN GROUPID INT, IN TEAMID INT, IN CHATID BIGINT, IN ACTION VARCHAR(50),
  IN ACTIONBY VARCHAR(200), IN MSG TEXT, IN STATUS INT, IN REQTIME DATETIME)
BEGIN
  INSERT INTO chat_log (groupid, teamid, chatid, action, actionby, msg, status, reqtime)
  VALUES (GROUPID, TEAMID, CHATID, ACTION, ACTIONBY, MSG, STATUS, REQTIME);
END //

CREATE PROCEDURE SPCHAT_CHECK_CASEID_V2(IN TEAMID INT, IN CASEID VARCHAR(50), OUT OUTVAL INT)
BEGIN
  SET OUTVAL = IF(EXISTS (SELECT 1 FROM chat c WHERE c.teamid = TEAMID AND c.convid = CASEID), 1, 0);
END //

CREATE PROCEDURE SPCHAT_API_PROFILE_GET_CUSTID_V1(IN GROUPID INT, IN TEAMID INT, IN CHANNELID INT, IN SOCIALID VARCHAR(250), IN CUSTOMERID VARCHAR(250))
BEGIN
  DECLARE v_account VARCHAR(250) DEFAULT NULL;
  SELECT ca.accountid INTO v_account FROM customer_account ca
  WHERE ca.groupid = GROUPID AND ca.customerid = CUSTOMERID AND ca.channelid = CHANNELID
  ORDER BY (ca.socialid = IFNULL(SOCIALID, '')) DESC, ca.id DESC LIMIT 1;
  SELECT c.customerid, c.customername,
    IF(CHANNELID = 1, IFNULL(v_account, c.mobileno), c.mobileno) AS mobileno,
    IF(CHANNELID = 2, IFNULL(v_account, c.facebookid), c.facebookid) AS facebookid,
    IF(CHANNELID = 3, IFNULL(v_account, c.webchatid), c.webchatid) AS webchatid,
    IF(CHANNELID = 4, IFNULL(v_account, c.twitterid), c.twitterid) AS twitterid,
    IF(CHANNELID = 5, IFNULL(v_account, c.emailid), c.emailid) AS emailid,
    IF(CHANNELID = 6, IFNULL(v_account, c.wechatid), c.wechatid) AS wechatid,
    IF(CHANNELID = 7, IFNULL(v_account, c.whatsappid), c.whatsappid) AS whatsappid,
    IF(CHANNELID = 8, IFNULL(v_account, c.skypeid), c.skypeid) AS skypeid,
    IF(CHANNELID = 9, IFNULL(v_account, c.genericid), c.genericid) AS genericid
  FROM customer c
  WHERE c.groupid = GROUPID AND c.customerid = CUSTOMERID;
END //

CREATE PROCEDURE SPCHAT_API_PROFILE_CHKGETCUST_V2(IN GROUPID INT, IN ACCOUNTID VARCHAR(250), IN CHANNELID INT, IN SOCILAID VARCHAR(250))
BEGIN
  SELECT ca.customerid FROM customer_account ca
  WHERE ca.groupid = GROUPID AND ca.channelid = CHANNELID AND ca.accountid = ACCOUNTID
  ORDER BY (ca.socialid = IFNULL(SOCILAID, '')) DESC, ca.id DESC LIMIT 1;
END //

CREATE PROCEDURE SPCHAT_API_PROFILE_CHECK_CUST_V3(IN GROUPID INT, IN TEAMID INT, IN CUSTOMERID VARCHAR(250),
  IN FACEBOOKID VARCHAR(250), IN FACEBOOKIDNONENCRYPTED VARCHAR(250), IN TWITTERID VARCHAR(250), IN TWITTERIDNONENCRYPTED VARCHAR(250),
  IN EMAILID VARCHAR(250), IN EMAILIDNONENCRYPTED VARCHAR(250), IN MOBILENO VARCHAR(250), IN MOBILENONONENCRYPTED VARCHAR(250),
  IN WHATSAPPID VARCHAR(250), IN WECHATID VARCHAR(250), IN SKYPEID VARCHAR(250), IN SOCIALID VARCHAR(250), OUT OUTVAL INT)
BEGIN
  SET OUTVAL = 100;
END //

CREATE PROCEDURE SPCHAT_API_CREATE_CASE_V11(IN GROUPID INT, IN TEAMID INT, IN CHANNELID INT, IN CASEID VARCHAR(50),
  IN MOBILENO VARCHAR(250), IN AGENTID VARCHAR(200), IN DATE_CREATE DATETIME, IN SOCIALID VARCHAR(250), IN CUSTOMERID VARCHAR(250),
  IN FILTER VARCHAR(2000), IN ALIASFILTER VARCHAR(2000), IN ALIASCHATID VARCHAR(50), IN THREADNAME VARCHAR(250),
  IN EMPTYVALUENV250 VARCHAR(250), IN EMPTYVALUENV2000 VARCHAR(2000), IN STATUS INT,
  OUT OUTVAL INT, OUT CHATID BIGINT, OUT CONVID VARCHAR(50))
BEGIN
  DECLARE v_open VARCHAR(50) DEFAULT NULL;
  DECLARE v_userid INT DEFAULT 0;
  SET CHATID = 0;
  SET CONVID = '';
  SELECT c.convid INTO v_open FROM chat c
  WHERE c.teamid = TEAMID AND c.channelid = CHANNELID AND c.mobileno = IFNULL(MOBILENO, '')
    AND c.socialid = IFNULL(SOCIALID, '') AND c.status IN (1, 3)
    AND (CHANNELID NOT IN (3, 5) OR c.filter = IFNULL(FILTER, ''))
  ORDER BY c.chatid DESC LIMIT 1;
  IF EXISTS (SELECT 1 FROM chat c WHERE c.teamid = TEAMID AND c.convid = CASEID) THEN
    SET OUTVAL = 103;
  ELSEIF v_open IS NOT NULL THEN
    SET OUTVAL = 102;
    SET CONVID = v_open;
  ELSE
    IF STATUS = 1 THEN
      SELECT u.userid INTO v_userid FROM users u WHERE u.groupid = GROUPID AND u.loginid = AGENTID LIMIT 1;
    END IF;
    INSERT INTO chat (groupid, teamid, channelid, convid, socialid, mobileno, customerid, filter, aliasfilter, aliaschatid,
      threadname, status, agentid, userid, date_create, date_update)
    VALUES (GROUPID, TEAMID, CHANNELID, CASEID, IFNULL(SOCIALID, ''), IFNULL(MOBILENO, ''), IFNULL(CUSTOMERID, ''), IFNULL(FILTER, ''),
      IFNULL(ALIASFILTER, ''), IFNULL(ALIASCHATID, ''), IFNULL(THREADNAME, ''), STATUS, IF(STATUS = 1, AGENTID, ''), IFNULL(v_userid, 0),
      DATE_CREATE, DATE_CREATE);
    SET CHATID = LAST_INSERT_ID();
    SET CONVID = CASEID;
    SET OUTVAL = 100;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_CHECK_PROFILE_V4(IN GROUPID INT, IN TEAMID INT, IN PAGEID VARCHAR(250), IN CHANNEL VARCHAR(50),
  IN ACCOUNT VARCHAR(250), IN CNAME VARCHAR(250), OUT RETVAL INT, OUT ACCNTID VARCHAR(100))
BEGIN
  DECLARE v_channelid INT DEFAULT 0;
  DECLARE v_assetid INT DEFAULT NULL;
  DECLARE v_socialid VARCHAR(250) DEFAULT NULL;
  SET v_channelid = CASE LOWER(CHANNEL) WHEN 'sms' THEN 1 WHEN 'fb' THEN 2 WHEN 'livechat' THEN 3 WHEN 'twitter' THEN 4
    WHEN 'email' THEN 5 WHEN 'generic' THEN 9 ELSE 0 END;
  SELECT a.assetid, a.socialid INTO v_assetid, v_socialid FROM asset a
  JOIN team t ON t.teamid = a.teamid
  WHERE a.teamid = TEAMID AND t.groupid = GROUPID AND a.channelid = v_channelid AND a.status = 1
    AND (a.socialid = PAGEID OR (v_channelid = 9 AND a.servicekey = PAGEID)
      OR (IFNULL(PAGEID, '') = '' AND v_channelid = 1 AND a.isdefault = 1))
  ORDER BY a.isdefault DESC
  LIMIT 1;
  IF v_assetid IS NULL THEN
    SET RETVAL = -1;
    SET ACCNTID = '';
  ELSE
    SET RETVAL = v_assetid;
    SET ACCNTID = v_socialid;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_SET_PROFILE_V4(IN groupid INT, IN teamid INT, IN channelid INT, IN socialid VARCHAR(250),
  IN accountid VARCHAR(250), IN customername VARCHAR(250), IN isnew BIT, IN reqtime DATETIME, IN profilepic VARCHAR(5000),
  IN gender VARCHAR(10), IN locale VARCHAR(50), IN timezone VARCHAR(300), IN accountname VARCHAR(250), IN customerid VARCHAR(250),
  IN customername_dup VARCHAR(250))
BEGIN
  DECLARE v_acc VARCHAR(250) DEFAULT IFNULL(accountid, '');
  DECLARE v_name VARCHAR(250) DEFAULT IFNULL(customername, '');
  DECLARE v_pic VARCHAR(5000) DEFAULT IFNULL(profilepic, '');
  DECLARE v_gender VARCHAR(10) DEFAULT IFNULL(gender, '');
  DECLARE v_locale VARCHAR(50) DEFAULT IFNULL(locale, '');
  DECLARE v_tz VARCHAR(300) DEFAULT IFNULL(timezone, '');
  DECLARE v_accname VARCHAR(250) DEFAULT IFNULL(accountname, '');
  DECLARE v_ch INT DEFAULT channelid;
  IF EXISTS (SELECT 1 FROM customer c WHERE c.groupid = groupid AND c.customerid = customerid) THEN
    UPDATE customer c SET
      c.customername = IF(v_name NOT IN ('', 'UNKNOWN'), v_name, c.customername),
      c.profilepic = IF(v_pic <> '', v_pic, c.profilepic),
      c.gender = IF(v_gender <> '', v_gender, c.gender),
      c.locale = IF(v_locale <> '', v_locale, c.locale),
      c.timezone = IF(v_tz <> '', v_tz, c.timezone),
      c.mobileno = IF(v_ch = 1 AND v_acc <> '', v_acc, c.mobileno),
      c.facebookid = IF(v_ch = 2 AND v_acc <> '', v_acc, c.facebookid),
      c.webchatid = IF(v_ch = 3 AND v_acc <> '', v_acc, c.webchatid),
      c.twitterid = IF(v_ch = 4 AND v_acc <> '', v_acc, c.twitterid),
      c.emailid = IF(v_ch = 5 AND v_acc <> '', v_acc, c.emailid),
      c.wechatid = IF(v_ch = 6 AND v_acc <> '', v_acc, c.wechatid),
      c.whatsappid = IF(v_ch = 7 AND v_acc <> '', v_acc, c.whatsappid),
      c.skypeid = IF(v_ch = 8 AND v_acc <> '', v_acc, c.skypeid),
      c.genericid = IF(v_ch = 9 AND v_acc <> '', v_acc, c.genericid)
    WHERE c.groupid = groupid AND c.customerid = customerid;
  ELSE
    INSERT INTO customer (groupid, customerid, customername, profilepic, gender, locale, timezone, mobileno, facebookid, webchatid,
      twitterid, emailid, wechatid, whatsappid, skypeid, genericid, date_create)
    VALUES (groupid, customerid, v_name, v_pic, v_gender, v_locale, v_tz,
      IF(v_ch = 1, v_acc, ''), IF(v_ch = 2, v_acc, ''), IF(v_ch = 3, v_acc, ''), IF(v_ch = 4, v_acc, ''), IF(v_ch = 5, v_acc, ''),
      IF(v_ch = 6, v_acc, ''), IF(v_ch = 7, v_acc, ''), IF(v_ch = 8, v_acc, ''), IF(v_ch = 9, v_acc, ''), reqtime);
  END IF;
  IF EXISTS (SELECT 1 FROM customer_account ca WHERE ca.groupid = groupid AND ca.channelid = v_ch AND ca.accountid = v_acc
      AND ca.socialid = IFNULL(socialid, '')) THEN
    UPDATE customer_account ca SET ca.customerid = customerid, ca.accountname = IF(v_accname <> '', v_accname, ca.accountname)
    WHERE ca.groupid = groupid AND ca.channelid = v_ch AND ca.accountid = v_acc AND ca.socialid = IFNULL(socialid, '');
  ELSE
    INSERT INTO customer_account (groupid, channelid, accountid, socialid, customerid, accountname)
    VALUES (groupid, v_ch, v_acc, IFNULL(socialid, ''), customerid, v_accname);
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_INSERT_UPLOADDATA_V2(IN TEAMID INT, IN CHATID BIGINT, IN PARMKEY VARCHAR(250), IN PARMVALUE TEXT, IN REQ_DATE DATETIME)
BEGIN
  INSERT INTO chat_customdata (chatid, teamid, parmkey, parmvalue, req_date)
  VALUES (CHATID, TEAMID, PARMKEY, PARMVALUE, REQ_DATE)
  ON DUPLICATE KEY UPDATE chat_customdata.parmvalue = VALUES(parmvalue), chat_customdata.req_date = VALUES(req_date);
END //

CREATE PROCEDURE SPCHAT_DEL_CHAT_V1(IN CHATID BIGINT)
BEGIN
  DELETE f FROM chat_history_files f JOIN chat_history h ON h.historyid = f.historyid WHERE h.chatid = CHATID;
  DELETE h FROM chat_history h WHERE h.chatid = CHATID;
  DELETE d FROM chat_customdata d WHERE d.chatid = CHATID;
  DELETE g FROM chat_tags g WHERE g.chatid = CHATID;
  DELETE c FROM chat c WHERE c.chatid = CHATID;
END //

CREATE PROCEDURE SPCHAT_API_GET_CHATDATA_V4(IN CHATID VARCHAR(50), IN TEAMID INT, OUT RETVAL INT, IN MOBNO VARCHAR(250), IN FILTER VARCHAR(2000))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM team t WHERE t.teamid = TEAMID) THEN
    SET RETVAL = 2;
  ELSEIF NOT EXISTS (SELECT 1 FROM chat c WHERE c.teamid = TEAMID AND c.convid = CHATID) THEN
    SET RETVAL = 1;
  ELSE
    SET RETVAL = 0;
  END IF;
  SELECT c.chatid, c.userid AS USERID, c.channelid, c.socialid, c.socialid AS shortcode, c.filter AS subject, c.mobileno,
    IFNULL(a.servicekey, '') AS servicekey, c.filter
  FROM chat c
  LEFT JOIN asset a ON a.teamid = c.teamid AND a.channelid = c.channelid AND a.socialid = c.socialid
  WHERE c.teamid = TEAMID AND c.convid = CHATID
  LIMIT 1;
END //

CREATE PROCEDURE SPCHAT_API_SENDMESSAGE_V4(IN SOURCE_ADDR VARCHAR(250), IN TEXT_MSG TEXT, IN WINTRANSACTIONID VARCHAR(100),
  IN DESTINATION_ADDR VARCHAR(250), IN SERVICEID VARCHAR(50), IN NETWORKID VARCHAR(50), IN DATE_ARRIVAL DATETIME, IN TPTABID VARCHAR(50),
  IN TPSEQID VARCHAR(50), IN DATE_CREATED DATETIME, IN CHANNELID INT, IN STATUS INT, IN RETRY_COUNT INT, IN SUBJECT VARCHAR(2000),
  IN SERVICEKEY VARCHAR(250), IN SOCIALID VARCHAR(250), IN JSONDATA TEXT, IN FILTER VARCHAR(2000), IN ATTACHMENTS TEXT, OUT ID BIGINT)
BEGIN
  INSERT INTO mo_queue (source_addr, text_msg, wintransactionid, destination_addr, serviceid, networkid, date_arrival, tptabid, tpseqid,
    date_created, channelid, status, retry_count, subject, servicekey, socialid, jsondata, filter, attachments)
  VALUES (IFNULL(SOURCE_ADDR, ''), TEXT_MSG, IFNULL(WINTRANSACTIONID, ''), IFNULL(DESTINATION_ADDR, ''), IFNULL(SERVICEID, ''),
    IFNULL(NETWORKID, ''), DATE_ARRIVAL, IFNULL(TPTABID, ''), IFNULL(TPSEQID, ''), IFNULL(DATE_CREATED, NOW()), IFNULL(CHANNELID, 0),
    IFNULL(STATUS, 0), IFNULL(RETRY_COUNT, 0), IFNULL(SUBJECT, ''), IFNULL(SERVICEKEY, ''), IFNULL(SOCIALID, ''), JSONDATA,
    IFNULL(FILTER, ''), ATTACHMENTS);
  SET ID = LAST_INSERT_ID();
END //

CREATE PROCEDURE SPCHAT_API_GET_TEAMDTLS_V1(IN INTEGRATIONID VARCHAR(250))
BEGIN
  SELECT t.teamid AS TEAMID, t.groupid AS USERGROUPID
  FROM integration i
  JOIN team t ON t.teamid = i.teamid
  WHERE i.integrationid = INTEGRATIONID AND i.status = 1
  LIMIT 1;
END //

CREATE PROCEDURE SPCHAT_API_HISTORY_LIST_V5(IN GROUPID INT, IN CONVID VARCHAR(50), IN TEAMID INT, IN EMPTYVALNV250 VARCHAR(250), OUT RETVAL INT)
BEGIN
  DECLARE v_chatid BIGINT DEFAULT NULL;
  SELECT c.chatid INTO v_chatid FROM chat c WHERE c.groupid = GROUPID AND c.teamid = TEAMID AND c.convid = CONVID LIMIT 1;
  SET RETVAL = IF(v_chatid IS NULL, 1, 0);
  SELECT c.channelid, c.mobileno, c.convid, c.status, c.customerid, c.agentid FROM chat c WHERE c.chatid = v_chatid;
  SELECT h.chattype, IFNULL(h.datetrans, h.date_create) AS date_create, h.msg, h.historyid
  FROM chat_history h WHERE h.chatid = v_chatid ORDER BY IFNULL(h.datetrans, h.date_create), h.historyid;
  SELECT f.historyid, f.path FROM chat_history_files f JOIN chat_history h ON h.historyid = f.historyid
  WHERE h.chatid = v_chatid ORDER BY f.id;
END //

CREATE PROCEDURE SPCHAT_APIUSER_HISTORY_LIST_V4(IN GROUPID INT, IN CHANNELID INT, IN USERID VARCHAR(250), IN TEAMID INT,
  IN EMPTYVALNV250 VARCHAR(250), OUT RETVAL INT)
BEGIN
  DECLARE v_convid VARCHAR(50) DEFAULT NULL;
  SELECT c.convid INTO v_convid FROM chat c
  WHERE c.groupid = GROUPID AND c.teamid = TEAMID AND c.channelid = CHANNELID AND c.mobileno = LOWER(USERID)
  ORDER BY c.chatid DESC LIMIT 1;
  CALL SPCHAT_API_HISTORY_LIST_V5(GROUPID, v_convid, TEAMID, EMPTYVALNV250, RETVAL);
END //

CREATE PROCEDURE SPCHAT_API_GET_CLIENTTIMEZONE_V1(IN TEAMID INT)
BEGIN
  SELECT IF(t.timezone <> '', t.timezone, IFNULL(g.timezone, '')) AS TIMEZONE
  FROM team t LEFT JOIN usergroup g ON g.groupid = t.groupid
  WHERE t.teamid = TEAMID;
END //

CREATE PROCEDURE SPCHAT_API_UPDATE_CHAT_STATUS_V3(IN CONVID VARCHAR(50), IN TEAMID INT, IN STATUS INT, IN REQTIME DATETIME, INOUT RETVAL INT)
BEGIN
  DECLARE v_chatid BIGINT DEFAULT NULL;
  DECLARE v_status INT DEFAULT 0;
  DECLARE v_userid INT DEFAULT 0;
  SELECT c.chatid, c.status, c.userid INTO v_chatid, v_status, v_userid FROM chat c
  WHERE c.teamid = TEAMID AND c.convid = CONVID LIMIT 1;
  IF NOT EXISTS (SELECT 1 FROM team t WHERE t.teamid = TEAMID) THEN
    SET RETVAL = 4;
  ELSEIF v_chatid IS NULL THEN
    SET RETVAL = 2;
  ELSEIF v_status = 4 THEN
    SET RETVAL = 1;
  ELSEIF v_status = STATUS THEN
    SET RETVAL = 3;
  ELSEIF STATUS = 2 AND EXISTS (SELECT 1 FROM team_meta m WHERE m.teamid = TEAMID AND m.metaname = 'ENABLE_ACD' AND m.metavalue = '1') THEN
    SET RETVAL = 10;
  ELSE
    UPDATE chat c SET c.status = STATUS, c.date_update = REQTIME,
      c.date_closed = IF(STATUS = 4, REQTIME, c.date_closed)
    WHERE c.chatid = v_chatid;
    SET RETVAL = 0;
    SELECT v_status AS curstatus, v_chatid AS chatid, v_userid AS userid;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_CHECKASSIGNEE_V2(IN GROUPID INT, IN ASSIGNEE VARCHAR(200), IN ASSIGNEENONENCRYPTED VARCHAR(200),
  OUT OUTVAL INT, OUT LOGINID VARCHAR(200), OUT USERID VARCHAR(200))
BEGIN
  DECLARE v_login VARCHAR(200) DEFAULT NULL;
  DECLARE v_userid INT DEFAULT NULL;
  SELECT u.loginid, u.userid INTO v_login, v_userid FROM users u
  WHERE u.groupid = GROUPID AND (u.loginid = ASSIGNEE OR u.email = ASSIGNEENONENCRYPTED)
  ORDER BY u.userid LIMIT 1;
  IF v_login IS NULL THEN
    SET OUTVAL = 0;
    SET LOGINID = '';
    SET USERID = '';
  ELSE
    SET OUTVAL = 1;
    SET LOGINID = v_login;
    SET USERID = CAST(v_userid AS CHAR);
  END IF;
END //

CREATE PROCEDURE SPCHAT_CHECK_ASSIGNEEROLE_V1(IN GROUPID INT, IN TEAMID INT, IN LOGINID VARCHAR(200), OUT RETVAL VARCHAR(200))
BEGIN
  DECLARE v_userid INT DEFAULT NULL;
  DECLARE v_accept INT DEFAULT 0;
  SELECT u.userid, u.isacceptchats INTO v_userid, v_accept FROM users u
  JOIN team_user tu ON tu.userid = u.userid AND tu.teamid = TEAMID AND tu.haschatrole = 1
  WHERE u.groupid = GROUPID AND u.loginid = LOGINID LIMIT 1;
  IF v_userid IS NULL THEN
    SET RETVAL = '0';
  ELSEIF v_accept = 1 THEN
    SET RETVAL = CAST(v_userid AS CHAR);
  ELSE
    SET RETVAL = '-1';
  END IF;
END //

CREATE PROCEDURE SPCHAT_MT_MO_API_INSERT_V6(IN teamid INT, IN convid VARCHAR(50), IN chatid BIGINT, IN mobileno VARCHAR(250),
  IN agentid VARCHAR(200), IN msg TEXT, IN chattmplid INT, IN mttid VARCHAR(100), IN istmplmodified BIT, IN datetrans DATETIME,
  IN reqtime DATETIME, IN ip VARCHAR(100), IN pushto VARCHAR(50), IN msgtype VARCHAR(10), IN status INT, OUT spam INT)
BEGIN
  SET spam = 0;
  INSERT INTO chat_history (chatid, convid, teamid, chattype, msg, mttid, motid, agentid, datetrans, date_create, pushto, status, ip, isspam)
  VALUES (chatid, IFNULL(convid, ''), teamid, msgtype, msg, IFNULL(mttid, ''), IFNULL(mttid, ''), IFNULL(agentid, ''), datetrans,
    IFNULL(reqtime, NOW()), IFNULL(pushto, ''), IFNULL(status, 0), IFNULL(ip, ''), 0);
  SELECT LAST_INSERT_ID() AS historyid, IFNULL(mttid, '') AS motid;
END //

CREATE PROCEDURE SPCHAT_API_INS_HISTORY_FILES_V1(IN HISTORYID BIGINT, IN FILENAME VARCHAR(500), IN CONTENTTYPE VARCHAR(100),
  IN PATH VARCHAR(2000), IN FILESIZE BIGINT, IN STATUS INT)
BEGIN
  INSERT INTO chat_history_files (historyid, filename, contenttype, path, filesize, status)
  VALUES (HISTORYID, IF(IFNULL(FILENAME, '') = '', SUBSTRING_INDEX(IFNULL(PATH, ''), '/', -1), FILENAME), IFNULL(CONTENTTYPE, ''),
    IFNULL(PATH, ''), IFNULL(FILESIZE, 0), IFNULL(STATUS, 0));
END //

CREATE PROCEDURE SPCHAT_API_UPD_ATTCHCNT_V1(IN HISTORYID BIGINT, IN ATTACHCOUNT INT)
BEGIN
  UPDATE chat_history h SET h.attachcount = ATTACHCOUNT WHERE h.historyid = HISTORYID;
END //

CREATE PROCEDURE SPCHAT_API_GET_ACTIVECHATS_V2(IN GROUPID INT, IN TEAMID INT)
BEGIN
  SELECT c.convid,
    CASE c.channelid WHEN 1 THEN 'sms' WHEN 2 THEN 'fb' WHEN 3 THEN 'webchat' WHEN 4 THEN 'twitter' WHEN 5 THEN 'email'
      WHEN 6 THEN 'wechat' WHEN 7 THEN 'whatsapp' WHEN 8 THEN 'skype' WHEN 9 THEN 'generic' ELSE '' END AS channel,
    IF(c.status = 1, 'Active', 'Queue') AS status,
    c.customerid, IFNULL(cu.customername, '') AS customername, c.agentid, c.socialid
  FROM chat c
  LEFT JOIN customer cu ON cu.groupid = c.groupid AND cu.customerid = c.customerid
  WHERE c.groupid = GROUPID AND c.teamid = TEAMID AND c.status IN (1, 3)
  ORDER BY c.chatid;
END //

DELIMITER ;
