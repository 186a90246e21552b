CREATE OR REPLACE VIEW chat_v2_search AS
SELECT c.chatid AS chat_pk,
  c.teamid AS teamid,
  c.convid AS ChatId,
  CASE c.channelid WHEN 1 THEN 'sms' WHEN 2 THEN 'facebook' WHEN 3 THEN 'livechat' WHEN 4 THEN 'twitter'
    WHEN 5 THEN 'email' WHEN 6 THEN 'wechat' WHEN 7 THEN 'whatsapp' WHEN 8 THEN 'skype' WHEN 9 THEN 'api' ELSE '' END AS Channel,
  CASE c.status WHEN 1 THEN 'active' WHEN 2 THEN 'archived' WHEN 3 THEN 'transferchat' WHEN 4 THEN 'closed' ELSE '' END AS Status,
  c.socialid AS AssetId,
  c.mobileno AS DestinationId,
  c.customerid AS CustomerId,
  IFNULL(cu.customername, '') AS CustomerName,
  c.agentid AS Assignee,
  IF(c.channelid = 5, c.filter, '') AS Subject,
  IF(c.channelid = 3, c.filter, '') AS ThreadId,
  c.aliaschatid AS AliasId,
  c.date_create AS CreatedOn,
  c.date_update AS UpdatedOn
FROM chat c
LEFT JOIN customer cu ON cu.groupid = c.groupid AND cu.customerid = c.customerid;

DROP PROCEDURE IF EXISTS SPCHAT_API_NEW_CHECK_PROFILE_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_NEW_SET_PROFILE_V1;
DROP PROCEDURE IF EXISTS SPCHAT_API_V2_CHECK_CUSTINFO;
DROP PROCEDURE IF EXISTS SPCHAT_API_V2_CHECK_TEAMTAGS;
DROP PROCEDURE IF EXISTS SPCHAT_API_V2_ADD_CHATTAGS;
DROP PROCEDURE IF EXISTS SPCHAT_API_V2_GET_CHATID;
DROP PROCEDURE IF EXISTS SPCHAT_API_V2_UPDATE_CHAT;
DROP PROCEDURE IF EXISTS SPCHAT_API_V2_GET_CHATDETAILS;
DROP PROCEDURE IF EXISTS SPCHAT_API_V2_SEARCH_CHATS;

DELIMITER //

CREATE PROCEDURE SPCHAT_API_NEW_CHECK_PROFILE_V1(
  IN GROUPID INT,
  IN TEAMID INT,
  IN PAGEID VARCHAR(250),
  IN CHANNEL VARCHAR(50),
  IN ACCOUNT VARCHAR(250),
  IN CNAME VARCHAR(250),
  OUT RETVAL INT,
  OUT ACCNTID VARCHAR(100))
BEGIN
  CALL SPCHAT_API_CHECK_PROFILE_V4(GROUPID, TEAMID, PAGEID, CHANNEL, ACCOUNT, CNAME, RETVAL, ACCNTID);
END //

CREATE PROCEDURE SPCHAT_API_NEW_SET_PROFILE_V1(
  IN groupid INT,
  IN teamid INT,
  IN channelid INT,
  IN socialid VARCHAR(100),
  IN accountid VARCHAR(250),
  IN customername VARCHAR(250),
  IN isnew BIT,
  IN reqtime DATETIME,
  IN profilepic VARCHAR(5000),
  IN gender VARCHAR(10),
  IN locale VARCHAR(50),
  IN timezone VARCHAR(300),
  IN accountname VARCHAR(250),
  IN customerid VARCHAR(250),
  IN customername_dup VARCHAR(250))
BEGIN
  CALL SPCHAT_API_SET_PROFILE_V4(groupid, teamid, channelid, socialid, accountid, customername, isnew, reqtime, profilepic,
    gender, locale, timezone, accountname, customerid, customername_dup);
END //

CREATE PROCEDURE SPCHAT_API_V2_CHECK_CUSTINFO(
  IN GROUPID INT,
  IN TEAMID INT,
  IN CHANNELID INT,
  IN SOCIALID VARCHAR(250),
  IN CUSTOMERID VARCHAR(250),
  IN DESTINATIONID VARCHAR(250),
  OUT RETVAL INT)
BEGIN
  IF EXISTS (SELECT 1 FROM customer_account a WHERE a.groupid = GROUPID AND a.channelid = CHANNELID
             AND a.customerid = CUSTOMERID AND a.accountid <> DESTINATIONID) THEN
    SET RETVAL = 2;
  ELSEIF EXISTS (SELECT 1 FROM customer_account a WHERE a.groupid = GROUPID AND a.channelid = CHANNELID
             AND a.accountid = DESTINATIONID AND a.customerid <> CUSTOMERID) THEN
    SET RETVAL = 3;
  ELSE
    SET RETVAL = 1;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_V2_CHECK_TEAMTAGS(
  IN TEAMID INT,
  IN TAGS VARCHAR(4000))
BEGIN
  SELECT g.tag
  FROM team_tags g
  WHERE g.teamid = TEAMID AND FIND_IN_SET(g.tag, TAGS) > 0;
END //

CREATE PROCEDURE SPCHAT_API_V2_ADD_CHATTAGS(
  IN TEAMID INT,
  IN CHATID BIGINT,
  IN TAGS VARCHAR(4000),
  OUT RETVAL INT)
BEGIN
  INSERT IGNORE INTO chat_tags (chatid, tag)
  SELECT c.chatid, g.tag
  FROM chat c
  JOIN team_tags g ON g.teamid = c.teamid
  WHERE c.chatid = CHATID AND c.teamid = TEAMID AND FIND_IN_SET(g.tag, TAGS) > 0;
  SET RETVAL = ROW_COUNT();
END //

CREATE PROCEDURE SPCHAT_API_V2_GET_CHATID(
  IN TEAMID INT,
  IN CONVID VARCHAR(50),
  OUT CHATID BIGINT)
BEGIN
  SET CHATID = IFNULL((SELECT c.chatid FROM chat c WHERE c.teamid = TEAMID AND c.convid = CONVID), 0);
END //

CREATE PROCEDURE SPCHAT_API_V2_UPDATE_CHAT(
  IN TEAMID INT,
  IN CONVID VARCHAR(50),
  IN STATUS INT,
  IN ASSIGNEE VARCHAR(250),
  IN ALIASID VARCHAR(50),
  IN TAGS VARCHAR(4000),
  IN REQTIME DATETIME,
  OUT RETVAL INT,
  OUT CHATID BIGINT,
  OUT PREVSTATUS INT,
  OUT PREVUSERID VARCHAR(20),
  OUT REMOVEDTAGS VARCHAR(2000))
main_block: BEGIN
  DECLARE v_chatid BIGINT DEFAULT NULL;
  DECLARE v_groupid INT;
  DECLARE v_channelid INT;
  DECLARE v_mobileno VARCHAR(250);
  DECLARE v_socialid VARCHAR(250);
  DECLARE v_status INT;
  DECLARE v_userid INT;
  DECLARE v_newuserid INT DEFAULT NULL;
  DECLARE v_loginid VARCHAR(200) DEFAULT '';

  SET RETVAL = 0;
  SET CHATID = 0;
  SET PREVSTATUS = 0;
  SET PREVUSERID = '';
  SET REMOVEDTAGS = '';

  SELECT c.chatid, c.groupid, c.channelid, c.mobileno, c.socialid, c.status, c.userid
  INTO v_chatid, v_groupid, v_channelid, v_mobileno, v_socialid, v_status, v_userid
  FROM chat c
  WHERE c.teamid = TEAMID AND c.convid = CONVID;

  IF v_chatid IS NULL THEN
    SET RETVAL = 101;
    LEAVE main_block;
  END IF;
  SET CHATID = v_chatid;
  SET PREVSTATUS = v_status;
  SET PREVUSERID = v_userid;

  IF IFNULL(ALIASID, '') <> '' AND EXISTS (SELECT 1 FROM chat c WHERE c.teamid = TEAMID AND c.aliaschatid = ALIASID AND c.chatid <> v_chatid) THEN
    SET RETVAL = 104;
    LEAVE main_block;
  END IF;

  IF TAGS IS NOT NULL AND (SELECT COUNT(*) FROM team_tags g WHERE g.teamid = TEAMID AND FIND_IN_SET(g.tag, TAGS) > 0)
      <> LENGTH(TAGS) - LENGTH(REPLACE(TAGS, ',', '')) + 1 THEN
    SET RETVAL = 106;
    LEAVE main_block;
  END IF;

  IF IFNULL(STATUS, 0) > 0 THEN
    IF STATUS = 3 AND IFNULL(ASSIGNEE, '') <> '' THEN
      SET RETVAL = 105;
      LEAVE main_block;
    END IF;
    IF STATUS = 1 THEN
      SELECT u.userid, u.loginid INTO v_newuserid, v_loginid
      FROM users u
      WHERE u.groupid = v_groupid AND (u.loginid = ASSIGNEE OR u.email = ASSIGNEE)
      LIMIT 1;
    END IF;
    IF STATUS = v_status THEN
      SET RETVAL = IF(STATUS = 1 AND v_userid = IFNULL(v_newuserid, 0), 103, IF(STATUS = 1, 0, 107));
      IF RETVAL > 0 THEN
        LEAVE main_block;
      END IF;
    END IF;
    IF v_status = 4 AND STATUS <> 4 AND EXISTS (SELECT 1 FROM chat c WHERE c.teamid = TEAMID AND c.channelid = v_channelid
        AND c.mobileno = v_mobileno AND c.socialid = v_socialid AND c.status IN (1, 3) AND c.chatid <> v_chatid) THEN
      SET RETVAL = 102;
      LEAVE main_block;
    END IF;
    UPDATE chat c
    SET c.status = STATUS,
      c.agentid = CASE STATUS WHEN 1 THEN v_loginid WHEN 3 THEN '' ELSE c.agentid END,
      c.userid = CASE STATUS WHEN 1 THEN IFNULL(v_newuserid, 0) WHEN 3 THEN 0 ELSE c.userid END,
      c.date_closed = IF(STATUS = 4, REQTIME, NULL),
      c.date_update = REQTIME
    WHERE c.chatid = v_chatid;
  END IF;

  IF IFNULL(ALIASID, '') <> '' THEN
    UPDATE chat c SET c.aliaschatid = ALIASID, c.date_update = REQTIME WHERE c.chatid = v_chatid;
  END IF;

  IF TAGS IS NOT NULL THEN
    SELECT IFNULL(GROUP_CONCAT(t.tag ORDER BY t.tag), '') INTO REMOVEDTAGS
    FROM chat_tags t WHERE t.chatid = v_chatid AND FIND_IN_SET(t.tag, TAGS) = 0;
    DELETE t FROM chat_tags t WHERE t.chatid = v_chatid AND FIND_IN_SET(t.tag, TAGS) = 0;
    INSERT IGNORE INTO chat_tags (chatid, tag)
    SELECT v_chatid, g.tag FROM team_tags g WHERE g.teamid = TEAMID AND FIND_IN_SET(g.tag, TAGS) > 0;
    UPDATE chat c SET c.date_update = REQTIME WHERE c.chatid = v_chatid;
  END IF;

  SET RETVAL = 100;
END //

CREATE PROCEDURE SPCHAT_API_V2_GET_CHATDETAILS(
  IN TEAMID INT,
  IN CONVID VARCHAR(50))
BEGIN
  SELECT v.* FROM chat_v2_search v WHERE v.teamid = TEAMID AND v.ChatId = CONVID;
  SELECT t.chatid, t.tag FROM chat_tags t JOIN chat c ON c.chatid = t.chatid
  WHERE c.teamid = TEAMID AND c.convid = CONVID ORDER BY t.tag;
  SELECT d.chatid, d.parmkey, d.parmvalue FROM chat_customdata d JOIN chat c ON c.chatid = d.chatid
  WHERE c.teamid = TEAMID AND c.convid = CONVID ORDER BY d.parmkey;
END //

CREATE PROCEDURE SPCHAT_API_V2_SEARCH_CHATS(
  IN TEAMID INT,
  IN PAGESIZE INT,
  IN PAGE INT,
  IN WHERECLAUSE TEXT,
  OUT TOTALCOUNT INT)
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmp_chat_v2_page;
  CREATE TEMPORARY TABLE tmp_chat_v2_page (chatid BIGINT NOT NULL PRIMARY KEY, seq INT NOT NULL);

  SET @chat_v2_team = TEAMID;
  SET @chat_v2_sql = CONCAT('INSERT INTO tmp_chat_v2_page (chatid, seq) SELECT v.chat_pk, ROW_NUMBER() OVER (ORDER BY v.CreatedOn DESC, v.chat_pk DESC) FROM chat_v2_search v WHERE v.teamid = ? AND (',
    IF(IFNULL(WHERECLAUSE, '') = '', '1 = 1', WHERECLAUSE), ')');
  PREPARE chat_v2_stmt FROM @chat_v2_sql;
  EXECUTE chat_v2_stmt USING @chat_v2_team;
  DEALLOCATE PREPARE chat_v2_stmt;

  SELECT COUNT(*) INTO TOTALCOUNT FROM tmp_chat_v2_page;
  DELETE p FROM tmp_chat_v2_page p WHERE p.seq <= (PAGE - 1) * PAGESIZE OR p.seq > PAGE * PAGESIZE;

  SELECT v.* FROM chat_v2_search v JOIN tmp_chat_v2_page p ON p.chatid = v.chat_pk ORDER BY p.seq;
  SELECT t.chatid, t.tag FROM chat_tags t JOIN tmp_chat_v2_page p ON p.chatid = t.chatid ORDER BY t.tag;
  SELECT d.chatid, d.parmkey, d.parmvalue FROM chat_customdata d JOIN tmp_chat_v2_page p ON p.chatid = d.chatid ORDER BY d.parmkey;

  DROP TEMPORARY TABLE IF EXISTS tmp_chat_v2_page;
END //

DELIMITER ;
